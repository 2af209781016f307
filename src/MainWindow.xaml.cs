/*
 * A WPF window that manages a controller over serial ports, reached either directly by USB or by
 * dialing it through a GSM modem, and that keeps the controller's user list in an editable table
 * saved to text files. Button handlers set shared static fields such as listenState, COM_command,
 * currentPortName and closeConn, then start a worker thread that opens a SerialPort, writes
 * commands and polls flags. The DataReceived listener that worker attaches parses each reply line
 * according to listenState and sets those flags or fills StringBuilders. DispatcherTimers on the
 * UI thread copy the buffers to text boxes, react to the flags and start the next request in a
 * chain.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Input;
using System.IO.Ports;
using System.Windows.Threading;
using System.IO;
using Microsoft.Win32;
using System.Reflection;
using System.Linq;

namespace MahAppsExample1
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// File name shown as "File name: ..." in tableNameText; it is set from an opened file, or
        /// from the device number and name in checkRequiredFields and saveControllerBtn_Click.
        /// </summary>
        private string newTableName = "";

        /// <summary>
        /// Number given to the next row added to the table; every path that clears the table resets
        /// it to 1, and callers of addNewGridItem post-increment it, so rows read 1, 2, 3 in
        /// insertion order.
        /// </summary>
        int row_count = 1;
        //Main States
        private static int usbConnected = -1;
        /// <summary>
        /// Connection states share one code: -1 means not started or failed, 0 means a request is
        /// waiting for its reply, 1 means confirmed. gsmConnected says a modem answered on a port,
        /// gsmLinked says the modem's call to the device is up, and usbConnected says the device
        /// answered directly.
        /// </summary>
        private static int gsmConnected = -1;
        private static int gsmLinked = -1;
        private static int connectionClosed = -1;
        /// <summary>
        /// Handshake between a sending loop and its listener: the loop writes when it is -1 and
        /// moves it to 0, and the listener sets 1 on the reply it waits for. sendCommandCOM and
        /// sendConnectionPing reset it to -1 before each command.
        /// </summary>
        private static int commandReceived = -1;
        /// <summary>
        /// Progress of MK+USERRESET in USBSend and GSMSend: the listener sets 1 on a RESET line and
        /// -1 on ERROR, and -1 makes the loop write the command again.
        /// </summary>
        private static int reset = -1;
        /// <summary>
        /// Next slot askDevice asks for with MK+USER=. SerialPort_DataReceived moves it back one on
        /// an ERROR reply so the same slot is asked again, and past the loop bound on an "empty"
        /// reply so the read stops.
        /// </summary>
        private static int memorySlot = 0;
        /// <summary>
        /// Upper bound for the read loop, which runs while memorySlot &lt; maxMemorySlots + 2 and
        /// so asks for slots 1 through 257 unless the device reports empty first. It is also the
        /// progress maximum when the user count cannot be parsed.
        /// </summary>
        private static int maxMemorySlots = 256;
        /// <summary>
        /// Steps done and steps expected for the bar driven by usersProgress_Tick, which stops once
        /// progressStatus reaches maxProgressStatus. Listeners add one per user reply;
        /// maxProgressStatus is the device's user count on reads, the table row count on sends and
        /// 0 for an empty table.
        /// </summary>
        private static int progressStatus = 0;
        private static int maxProgressStatus = 10;
        /// <summary>
        /// Poll counts shown next to the GSM and USB progress rings by response_Tick while a
        /// connection attempt is waiting.
        /// </summary>
        private static int gsmprogressCounter = 0;
        private static int usbprogressCounter = 0;
        /// <summary>
        /// Row count captured when sending starts; at 0 the send threads stop right after clearing
        /// the device's users.
        /// </summary>
        private static int dataGridCount = 0;
        /// <summary>
        /// Log rows received so far and rows announced by the device; response_Tick shows them as
        /// "Reading logs n/m".
        /// </summary>
        private static int logsCountNum = 0;
        private static int logsCountMaxNum = 0;
        /// <summary>
        /// Seconds since the connection was confirmed, shown as mm:ss by convertSessionTimer.
        /// </summary>
        private static long sessionTimerCounter = 0;
        /// <summary>
        /// Selects the completion text when logResponseBit is raised: 1 after reading logs, 2 after
        /// clearing them, -1 when idle.
        /// </summary>
        private int logResponseVal = -1;
        /// <summary>
        /// Taken from the second line of the configuration file; when false, connectTestUSB skips
        /// the USB search and starts the GSM search at once.
        /// </summary>
        private static bool usbEnabled = false;
        /// <summary>
        /// Set by the factory reset and settings save paths. When the follow-up status read
        /// finishes, sendCommandCOM sees it and raises checkDeviceSettings, so the settings are
        /// read back; checkButton_Tick clears it again.
        /// </summary>
        private static bool forceSettingsUpdate = false;
        /// <summary>
        /// Most flags from here to readingLogs pass events between threads: listeners and worker
        /// threads set them, and checkButton_Tick or response_Tick read and clear them on the UI
        /// thread, where the controls are updated.
        /// </summary>
        private static bool checkDeviceSettings = false;
        private static bool checkDeviceStatus = false;
        private static bool logResponseBit = false;
        private static bool deviceStatusReady = false;
        private static bool deviceSettingsReady = false;
        private static bool deviceConnectionReady = false;
        private static bool sendUsersReady = false;
        private static bool sendUsersReadySuccess = false;
        /// <summary>
        /// Set by askBtn_Click so that, when the progress timer finishes, the table is rebuilt from
        /// responseContainer.
        /// </summary>
        private static bool reading_in_progress = false;
        private static bool gsmConnectedChanged = false;
        private static bool gsmLinkedChanged = false;
        private static bool gsmProgress = false;
        /// <summary>
        /// Release signal for the user read and write loops: the loop sends the next line only
        /// while it is true and clears it after each send, and the listener sets it on each reply.
        /// In the setup and factorysettings states it instead records whether the last reply was a
        /// success.
        /// </summary>
        private static bool responseReceived = false;
        private static bool askLoopBit = true;
        private static bool retry = false;
        private static bool onoffbtn = false;
        private static bool changeToTable = true;
        private static bool reading = false;
        private static bool writing = false;
        private static bool killThread_read = false;
        private static bool killThread_write = false;
        /// <summary>
        /// Stop flag for the worker loops, which run only while it is false. Handlers set it true
        /// before starting a new worker so a running loop exits, and the workers set it false once
        /// their port is open; closeConnBtn_Click and cancelUsersBtn_Click set it to abort.
        /// </summary>
        private static bool closeConn = false;
        /// <summary>
        /// Tells checkButton_Tick to redraw the connection indicators and enable or disable buttons
        /// from usbConnected and gsmLinked.
        /// </summary>
        private static bool connectionStateChanged = false;
        /// <summary>
        /// Tells checkButton_Tick to show signalStrength once a modem has answered.
        /// </summary>
        private static bool modemStateChanged = false;
        /// <summary>
        /// Set when a row sent in the writeusers state got ERROR; on the next pass the send loop
        /// renumbers the remaining rows and records the failed position in wrongResponseString.
        /// </summary>
        private static bool wrongResponse = false;
        /// <summary>
        /// Ends the progress timer on its next tick and makes analyseWrongResponse show "Cancelled"
        /// instead of a result.
        /// </summary>
        private static bool userCancel = false;
        /// <summary>
        /// Set when the log count reply has been handled; checkButton_Tick then starts
        /// askLogsFromDevice.
        /// </summary>
        private static bool logsCountRead = false;
        /// <summary>
        /// While true, response_Tick copies logsCountString into logProgressText.
        /// </summary>
        private static bool readingLogs = false;
        
        /// <summary>
        /// False after the table is edited; New, Open and Clear then show the confirmation dialog
        /// instead of acting at once. Loading or saving a file sets it back to true.
        /// </summary>
        private bool tableSaved = true;
        /// <summary>
        /// Toggled on the 500 ms ticks of mainButtonTimer so sessionTimerCounter advances on every
        /// second tick, that is once a second.
        /// </summary>
        private bool flipTimer = true;
        private bool timerEnabled = false;
        /// <summary>
        /// Derived from the security text of the last device status; sending users, factory reset,
        /// saving settings and restart refuse to run while it is false.
        /// </summary>
        private bool deviceActive = false;

        /// <summary>
        /// Relative path, so it is resolved against the process's current directory. Line one holds
        /// the GSM port name and line two "USB\t1" or "USB\t0".
        /// </summary>
        private static string configfile = "Configuration.txt";
        /// <summary>
        /// Port tried first when searching for the modem, and the port used by the ping and by
        /// GSMSend. A successful modem search overwrites it and saves it to configfile.
        /// </summary>
        private static string gsmPortName = "COM5";
        /// <summary>
        /// Port where the device answered MK+VER in connectTestUSB; USBSend reopens it by this
        /// name.
        /// </summary>
        private static string usbPortName;
        /// <summary>
        /// Port that sendCommandCOM and askDevice open by name. Callers copy gsmPortName or
        /// usbPortName into it before starting the thread; "none" or empty makes sendCommandCOM
        /// return before opening anything.
        /// </summary>
        private static string currentPortName = "none";
        /// <summary>
        /// Mode shared by the sending thread and the listeners: it picks which reply lines count as
        /// the expected answer, and sendCommandCOM uses it to decide how many commands to send and
        /// what to do on completion. It must be set before the worker thread starts.
        /// </summary>
        private static string listenState = "none";
        /// <summary>
        /// Text written by sendCommandCOM. In the setup state it is rebuilt on each step from
        /// COM_commands and settingsVals.
        /// </summary>
        private static string COM_command = "";
        /// <summary>
        /// Last reply line seen while writing users, or "none" after a failed read in
        /// SerialPort_DataReceived.
        /// </summary>
        private static string responseLineContainer = "";
        private static string relaybutton = "";
        /// <summary>
        /// Concatenation of reply lines. fillGridWithUsers parses it after a user read, and
        /// sendCommandCOM treats any growth as activity when timing out. askBtn_Click empties it
        /// before a read; SerialPort_DataReceived leaves out lines that contain ERROR.
        /// </summary>
        private static string responseContainer = "";
        /// <summary>
        /// Number dialed with ATD in connectTest; copied from deviceNumBox by checkRequiredFields.
        /// </summary>
        private static string deviceNumber = "";

        /// <summary>
        /// Setting values collected by getSettingsFields from the settings controls, each
        /// defaulting to "0".
        /// </summary>
        private static string ownernumber;
        private static string usermode;
        private static string relaypulse;
        private static string autostatus;
        private static string autoreset;
        private static string atadelay;
        private static string relaysms;

        /// <summary>
        /// Folders under the executable's directory for device files and saved logs; checkDirExist
        /// creates them when missing.
        /// </summary>
        private string device_folder = "Device files";
        private string logs_folder = "Log files";
        /// <summary>
        /// Tells createNewConfirmOK_Click which action the shared dialog confirms: "createtable",
        /// "cleartable" or "openfile".
        /// </summary>
        private string dialogContext = "";
        /// <summary>
        /// Section of a device file being parsed by analyzeFileRead: "device_information" until the
        /// users list heading, then "users_list".
        /// </summary>
        private string lineType = "";
        /// <summary>
        /// Verb used in the progress and result texts: "Read", "Sent" or "Cleared".
        /// </summary>
        private string usersString = "";

        /// <summary>
        /// Debug log shown in testBox; entries are inserted at index 0, so the newest is at the
        /// top. Worker and listener threads write it and response_Tick copies it every 200 ms.
        /// </summary>
        private static StringBuilder response = new StringBuilder("");
        /// <summary>
        /// Status text for the connection, settings and logs panes; logResponse collects received
        /// log rows in arrival order and is what saveLogsBtn_Click writes.
        /// </summary>
        private static StringBuilder connectionResponse = new StringBuilder("");
        private static StringBuilder settingsResponse = new StringBuilder("");
        private static StringBuilder logResponse = new StringBuilder("");
        /// <summary>
        /// Progress text "Reading logs n/m", rebuilt by the listener on every log row.
        /// </summary>
        private static StringBuilder logsCountString = new StringBuilder("");

        /// <summary>
        /// Modem signal as a whole percent string, computed in analyseModemSignal.
        /// </summary>
        private static string signalStrength = "";
        /// <summary>
        /// Comma-terminated list of row positions the device rejected, for example "3,7,";
        /// analyseWrongResponse turns it into the failure message.
        /// </summary>
        private static string wrongResponseString = "";

        /// <summary>
        /// Values sent in the setup state; index i is appended to the command in row i of
        /// COM_commands, so getSettingsFields fills them in the same order as that table.
        /// </summary>
        private static string[] settingsVals = new string[8];
        /// <summary>
        /// Status fields from the last status reply; analyseDeviceStatus replaces the whole array,
        /// so its length follows the reply.
        /// </summary>
        private static string[] deviceStatusArray = new string[8];
        /// <summary>
        /// Settings fields from the last settings reply, replaced as a whole by
        /// analyseDeviceSettings.
        /// </summary>
        private static string[] deviceSettingsArray = new string[10];
        /// <summary>
        /// Table rows as copied to the clipboard in CSV form and split on '\n', so each entry is
        /// "row,number,name" and may keep a trailing '\r', which is why the senders call Trim.
        /// </summary>
        private static string[] arrayData;
        /// <summary>
        /// Port names found by the last search, reordered so the saved modem port comes first.
        /// </summary>
        private static string[] ports;
        /// <summary>
        /// Settings commands in the order they are sent in the setup state: column 0 is the label
        /// written to settingsResponse, column 1 the command prefix. The value is appended
        /// directly, so relay pulse width "5" goes out as "MK+CMND=945\r\n".
        /// </summary>
        private static readonly string[,] COM_commands = new string[8, 2]
        {
            { "owner number", "MK+CMND=91" },
            { "user mode", "MK+CMND=92" },
            { "relay pulse width", "MK+CMND=94" },
            { "autoreset interval", "MK+CMND=99" },
            { "autostatus interval", "MK+CMND=95" },
            { "ATA delay", "MK+CMND=96" },
            { "relay SMS mode", "MK+CMND=97" },
            { "relay button mode", "MK+CMND=98" }
        };

        /// <summary>
        /// The second argument makes decoding throw on invalid bytes.
        /// </summary>
        private static Encoding utf8_enc = new UTF8Encoding(true, true);
        /// <summary>
        /// Swapped in temporarily while draining a port after a failed read.
        /// </summary>
        private static Encoding ascii_enc = new ASCIIEncoding();
        /// <summary>
        /// Encoder that drops characters it cannot encode and throws on invalid bytes when
        /// decoding.
        /// </summary>
        private static System.Text.Encoding Utf8Encoder = System.Text.Encoding.GetEncoding("UTF-8",
                                   new System.Text.EncoderReplacementFallback(string.Empty),
                                   new System.Text.DecoderExceptionFallback());

        private static List<string> readUsers = new List<string>();
        /// <summary>
        /// Latest USB and GSM ports created by the workers; each is made inside a using block, so
        /// it is closed and disposed when its worker leaves that block.
        /// </summary>
        private static SerialPort usbSerialPort;
        private static SerialPort gsmSerialPort;
        /// <summary>
        /// S_port_data is the port the listeners call ReadLine on and must be set before the
        /// listener can fire; S_port is the port the current worker writes to.
        /// </summary>
        private static SerialPort S_port_data;
        private static SerialPort S_port;


        /// <summary>
        /// UI-thread timers: mainButtonTimer applies flags set by other threads, responseTimer
        /// refreshes texts, progressTimer drives the user progress bar and pingConnectionTimer
        /// checks the GSM link. The ping timer is static so worker threads can stop and restart it
        /// around their own port use.
        /// </summary>
        private DispatcherTimer mainButtonTimer;
        private DispatcherTimer responseTimer;
        private DispatcherTimer progressTimer;
        private static DispatcherTimer pingConnectionTimer;

        /// <summary>
        /// Backing store for myGridCollection, created on first access.
        /// </summary>
        private ObservableCollection<myGrid> _gridvalues;

        /// <summary>
        /// Turns colour names and hex strings into brushes for text and border colours.
        /// </summary>
        BrushConverter converter = new BrushConverter();


        // Initializing the main class.
        public MainWindow()
        {
            // Controls must exist before anything below touches them.
            InitializeComponent();
            // Makes the window its own binding source, which is how the table binds to
            // myGridCollection.
            this.DataContext = this;
            // Reads the saved port and USB setting before any connection attempt uses them.
            loadConfigFile();
            FileTab.Focus();


            //Timer which sends connection pings.
            pingConnectionTimer = new DispatcherTimer();
            // Every 30 s a tick starts a ping thread; the tick stops the timer whenever the GSM
            // link is not up, so with no connection it stops after its first tick.
            pingConnectionTimer.Interval = TimeSpan.FromMilliseconds(30000);
            pingConnectionTimer.Tick += new EventHandler(pingConnection_Tick);
            pingConnectionTimer.Start();


            //Timer which checks for some button polls from second thread.
            mainButtonTimer = new DispatcherTimer();
            // Applies flags set by other threads twice a second; the session clock uses every
            // second tick.
            mainButtonTimer.Interval = TimeSpan.FromMilliseconds(500);
            mainButtonTimer.Tick += new EventHandler(checkButton_Tick);
            mainButtonTimer.Start(); //Start buttontimer.

            //Timer which checks for responses from device and views them in the UI.
            responseTimer = new DispatcherTimer();
            // Refreshes the text panes from the shared buffers five times a second.
            responseTimer.Interval = TimeSpan.FromMilliseconds(200);
            responseTimer.Tick += new EventHandler(response_Tick);
            responseTimer.Start(); //Start responsetimer

            //Timer which counts the progress and refresh UI.
            progressTimer = new DispatcherTimer();
            // Started when a user read or send begins or fails, and stopped by its own tick when
            // the work is done or cancelled.
            progressTimer.Interval = TimeSpan.FromMilliseconds(500);
            progressTimer.Tick += new EventHandler(usersProgress_Tick);

        }



        /**
            listener function for answers from device over usb. Sets states when devices conform specific responses.
        **/
        private static void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Listener for askDevice, USBSend and GSMSend, raised by the SerialPort on a thread
            // other than the UI thread. ReadLine waits up to the port's ReadTimeout for a full
            // line, so one call handles at most one line.
            try
            {
                var line = S_port_data.ReadLine();
                if (line == "") return;
                // ERROR lines are kept out of responseContainer, so fillGridWithUsers cannot turn
                // them into table rows.
                if (!line.Contains("ERROR"))
                    responseContainer += line;
                response.Insert(0, "response: " + line);
                if (listenState == "link" && line.Contains("CONNECT"))
                {
                    response.Insert(0, "GSM Connected\n");
                    gsmProgress = false;
                    gsmLinkedChanged = true;
                }
                // During the user reset, RESET confirms it and ERROR sets -1, which makes the
                // sending loop write MK+USERRESET again.
                if (listenState == "writereset")
                {
                    if (line.Contains("RESET")) reset = 1;
                    else if (line.Contains("ERROR")) reset = -1;
                }
                else if (listenState == "writeusers" && line.Contains("ERROR"))
                {
                    // A rejected row counts as a processed step and releases the sender, which
                    // will renumber later rows. The early return keeps the shared block below from
                    // counting it twice.
                    wrongResponse = true;
                    responseLineContainer = line;
                    progressStatus++;
                    responseReceived = true;
                    return;
                }
                else if (listenState == "readusers" && line.Contains("ERROR"))
                {
                    // On a plain ERROR the slot is asked again: memorySlot and progressStatus each
                    // go back one, and the increment below cancels the second. For example, ERROR
                    // for slot 5 leaves memorySlot at 5 and the progress unchanged.
                    if (!line.Contains("empty"))
                    {
                        memorySlot--;
                        progressStatus--;
                    }
                    else
                    {
                        // An ERROR containing "empty" ends the read: memorySlot jumps to the loop
                        // bound 258 and progressStatus to its maximum, so askDevice leaves its
                        // loop and usersProgress_Tick finishes on its next tick.
                        memorySlot = maxMemorySlots + 2;
                        progressStatus = maxProgressStatus;
                    }
                }
                // Every reply in the read and write states, including an ERROR while reading,
                // counts one step and lets the sender move on.
                if (listenState == "readusers" || listenState == "writeusers")
                {
                    if (listenState == "writeusers") responseLineContainer = line;
                    progressStatus++;
                    responseReceived = true;
                }
            }
            catch (Exception) { responseLineContainer = "none";
                Encoding enc = S_port_data.Encoding;
                S_port_data.Encoding = ascii_enc;
                try { S_port_data.ReadExisting(); }
                catch (Exception) { }
                S_port_data.Encoding = enc;
            }
        }

        /**
            listener for the ping signal output
        **/
        //Listener function for ping responses.
        private static void Ping_Listener(object sender, SerialDataReceivedEventArgs e)
        {
            // Attached only by sendConnectionPing. A version reply is taken as the link still
            // being up; any line containing CARRIER, such as NO CARRIER, marks the link lost and
            // asks the UI to refresh.
            try
            {
                var line = S_port_data.ReadLine();
                if (line == "") return;
                responseContainer += line;
                response.Insert(0, "response (ping): " + line);
                if (line.Contains(":Ver:"))
                {
                    gsmLinked = 1;
                    commandReceived = 1;
                }
                else if (line.Contains("CARRIER"))
                {
                    gsmLinked = -1;
                    connectionStateChanged = true;
                    commandReceived = 1;
                }
            }
            catch (Exception) { }
        }


        /**
          listener function for answers from device connected over COM
        **/
        //Listener for a COM command.
        private static void COM_Command_listener(object sender, SerialDataReceivedEventArgs e)
        {
            // Listener for sendCommandCOM. Each branch waits for the line that ends its state and
            // sets commandReceived to 1, which releases the sending loop; lines that do not match
            // are only logged and added to responseContainer.
            try
            {
                var line = S_port_data.ReadLine();
                if (line == "") return;
                responseContainer += line;
                response.Insert(0, "response: " + line);
                // This check is a separate if, so the chain below is still tested in the logscount
                // state; none of its branches matches that state.
                if (listenState == "logscount")
                {
                    // The ":Items:" line gives the number of stored log rows; logsCountRead is
                    // raised later, when sendCommandCOM completes this request, so the list is
                    // asked for only after that.
                    if (line.Contains(":Items:"))
                    {
                        commandReceived = 1;
                        logsCountString.Clear();
                        logsCountMaxNum = analyseLogsCount(line);
                        logsCountString.Append("Reading logs " + logsCountNum.ToString() + "/" + logsCountMaxNum.ToString());
                        readingLogs = true;
                    }
                }
                if (listenState == "loglist")
                {
                    // LOGLIST:OK ends the list; it is tested first because it also contains a
                    // colon and would otherwise be stored as a log row.
                    if (line.Contains("LOGLIST:OK"))
                    {
                        commandReceived = 1;
                        logResponseBit = true;
                    }
                    else if(line.Contains(":"))
                    {
                        // Any other line with a colon counts as one log row and is appended to
                        // logResponse.
                        logsCountNum++;
                        logsCountString.Clear();
                        logsCountString.Append("Reading logs " + logsCountNum.ToString() + "/" + logsCountMaxNum.ToString());
                        logResponse.Append(line);
                    }
                }
                else if (listenState == "activate")
                {
                    // Any reply ends the activation request; the text only decides the message.
                    commandReceived = 1;
                    if (line.Contains("ERROR"))
                        connectionResponse.Insert(0, "Wrong password\n");
                    else if (line.Contains("OK"))
                    {
                        connectionResponse.Insert(0, "Device activated\n");
                    }
                }
                else if (listenState == "restartcontroller")
                {
                    // After a restart the device drops the line, so NO CARRIER clears both
                    // connection states.
                    if (line.Contains("NO CARRIER"))
                    {
                        commandReceived = 1;
                        gsmLinked = -1;
                        usbConnected = -1;
                        connectionStateChanged = true;
                    }
                }
                else if (listenState == "userscount")
                {
                    // The "Max:" line carries the stored user count, parsed by
                    // analyseUsersCountResponse, which then starts the read.
                    if (line.Contains("Max:"))
                    {
                        commandReceived = 1;
                        analyseUsersCountResponse(line);
                    }
                }
                else if (listenState == "logreset")
                {
                    // After clearing the logs the device answers with an ":Items:" line;
                    // logResponseVal is 2 on this path, so the UI reports that clearing completed.
                    if (line.Contains(":Items:"))
                    {
                        commandReceived = 1;
                        logResponseBit = true;
                    }
                }
                else if (listenState == "devicestatus")
                {
                    if (line.Contains(":Ver:"))
                    {
                        commandReceived = 1;
                        analyseDeviceStatus(line);
                    }
                }
                else if (listenState == "setsimusers")
                {
                    // Reply to the user mode command: Setup means success and ERROR failure;
                    // either way checkButton_Tick is told to continue with the send or to cancel
                    // it.
                    if (line.Contains("Setup"))
                    {
                        commandReceived = 1;
                        sendUsersReady = true;
                        sendUsersReadySuccess = true;
                    }
                    if (line.Contains("ERROR"))
                    {
                        commandReceived = 1;
                        sendUsersReady = true;
                        sendUsersReadySuccess = false;
                    }
                }
                else if (listenState == "readsettings")
                {
                    if (line.Contains("Setup"))
                    {
                        // commandReceived is set after the parse, so a line that fails to parse
                        // leaves sendCommandCOM waiting for another line or its timeout.
                        analyseDeviceSettings(line);                      
                        commandReceived = 1;
                    }
                }
                else if (listenState == "ATH")
                {
                    if (line.Contains("CARRIER"))
                    {
                        // CARRIER in a reply to MK+ATH means the call is down.
                        connectionResponse.Insert(0, "Connection closed\n");
                        commandReceived = 1;
                        gsmLinked = -1;
                        connectionStateChanged = true;
                    }
                }
                else if (listenState == "setup" || listenState == "factorysettings")
                {
                    // Used for both setup and factorysettings: Setup marks success, ERROR or
                    // Active marks failure, and each ends the current command. In setup the value
                    // left by the last of the eight replies is what sendCommandCOM reports.
                    if (line.Contains("Setup"))
                    {
                        responseReceived = true;
                        commandReceived = 1;
                    }
                    else if (line.Contains("ERROR") || line.Contains("Active"))
                    {
                        responseReceived = false;
                        commandReceived = 1;
                    }
                }
            }
            catch (Exception) { }
        }


        /**
            Main function for handling device's responses in connecting over GSM modem tasks. 
            Handles errors, resendings and connection logic.
        **/
        //Respose function for GSM connection
        private static void DataReceived_Connect(object sender, SerialDataReceivedEventArgs e)
        {
            // Listener attached by connectTest to each port it tries; it reads gsmSerialPort, so
            // it follows whichever port the search loop is using.
            try
            {
                var line = gsmSerialPort.ReadLine();
                if (line == "") return;
                responseContainer += line;
                response.Insert(0, "response: " + line);
                if (listenState == "connect")
                {
                    // +CSQ: is the modem's answer to AT+CSQ, so a modem is on this port; the
                    // signal value is parsed for display.
                    if (line.Contains("+CSQ:"))
                    {
                        gsmConnected = 1;
                        analyseModemSignal(line);

                    }
                    else if (line.Contains(":Ver:"))
                    {
                        // A version reply or CONNECT during the search means the modem already has
                        // a call to the device, so both states are set and the dial step is
                        // skipped.
                        gsmConnected = 1;
                        gsmLinked = 1;
                    }
                    else if (line.Contains("CONNECT"))
                    {
                        gsmConnected = 1;
                        gsmLinked = 1;
                    }
                    else if (line.Contains("ERROR"))
                        gsmConnected = -1;
                    // connectionClosed follows the same reply: OK sets 1 and ERROR sets -1, while
                    // the ERROR above also sends the search loop back to writing its command.
                    if (line.Contains("OK"))
                        connectionClosed = 1;
                    else if (line.Contains("ERROR"))
                        connectionClosed = -1;
                }
                else if (listenState == "link")
                {
                    // CONNECT ends the dial wait successfully; NO CARRIER or ERROR sets -1 so the
                    // dial loop sends ATD again on its next pass.
                    if (line.Contains("CONNECT"))
                    {
                        gsmLinked = 1;
                        gsmProgress = false;
                        gsmLinkedChanged = true;
                    }
                    else if (line.Contains("NO CARRIER") || line.Contains("ERROR"))
                    {
                        connectionResponse.Insert(0, "No response. Reconnecting ...\n");
                        gsmLinked = -1;
                    }
                }
                else if (listenState == "link_check")
                {
                    // Reply to the MK+VER sent after a long dial wait: the link counts as up even
                    // though no CONNECT line was seen.
                    if (line.Contains(":Ver:"))
                    {
                        gsmLinked = 1;
                        gsmProgress = false;
                        gsmLinkedChanged = true;
                    }
                }
            }
            catch (Exception) { }
        }


        //Respose function for USB connection
        private static void USB_DataReceived_Connect(object sender, SerialDataReceivedEventArgs e)
        {
            // Listener attached by connectTestUSB. A version reply on the port being tried
            // confirms the device; a failed read drains the port with cleanBuffer.
            try
            {
                var line = usbSerialPort.ReadLine();
                if (line == "") return;
                response.Insert(0, "response: " + line);
                if (listenState == "connect")
                {
                    if (line.Contains(":Ver:"))
                    {
                        usbConnected = 1;
                        connectionStateChanged = true;
                    }
                    else if (line.Contains("ERROR"))
                        usbConnected = -1;
                }
            }
            catch (Exception) {
                cleanBuffer(usbSerialPort);
            }

        }

        
        private static void cleanBuffer(SerialPort port)
        {
            // Switches to ASCII for the drain. The port's own encoding is restored afterwards even
            // if the drain fails.
            Encoding enc = port.Encoding;
            port.Encoding = ascii_enc;
            try {
                // The three steps share one try, so a ReadLine timeout skips the write and the
                // ReadExisting.
                port.ReadLine();
                port.WriteLine("abc");
                port.ReadExisting();
            }
            catch (Exception) { }
            port.Encoding = enc;
        }


        /**
          This function is used twice. First while connecting to device the second is for obtaining device's current users.
        **/
        //List users in device anf fill backend array.
        private static void askDevice()
        {
            // Reads the stored users one slot at a time on a worker thread started by
            // analyseUsersCountResponse. Replies arrive in SerialPort_DataReceived, which appends
            // them to responseContainer, advances progressStatus and can repeat or end the slot
            // sequence through memorySlot.
            reading = true;
            closeConn = true;
            // The ping uses the modem port too, so it is paused for the read and restarted on the
            // normal return paths.
            pingConnectionTimer.Stop();
            try {
                gsmSerialPort.Close();
                usbSerialPort.Close();
            } catch (Exception) { reading = false; }

            // Gives the ports closed above a second before a port is opened again.
            Thread.Sleep(1000);
            using (S_port = new SerialPort
                            (currentPortName, 9600, Parity.None, 8, StopBits.One))
            {
                // Code page 1252 maps each byte to one character, as on the other ports here.
                S_port.Encoding = System.Text.Encoding.GetEncoding(1252);
                // Set before the handler is attached, because the handler reads S_port_data rather
                // than its sender.
                S_port_data = S_port;
                S_port.DataReceived += new SerialDataReceivedEventHandler(SerialPort_DataReceived);
                S_port.Handshake = Handshake.None;
                // Bounds how long ReadLine in the listener waits for a line.
                S_port.ReadTimeout = 300;
                S_port.WriteTimeout = 300;
                try
                {
                    //Open the device path.
                    if (!S_port.IsOpen)
                    {
                        try { S_port.Open(); }
                        catch (Exception) {
                            reading = false;
                            response.Insert(0, "Failed to open port (1)\n");
                            pingConnectionTimer.Start();
                            return;
                        }
                    }
                    try
                    {
                        // Mouse can only be changed on the UI thread, so the cursor change goes
                        // through the dispatcher.
                        Application.Current.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (Action)delegate
                        {
                            Mouse.OverrideCursor = Cursors.Wait;
                        });
                        //Set the state and counter.
                        listenState = "readusers";
                        // Starting as true makes the first pass send slot 1 at once.
                        responseReceived = true;
                        string line;
                        int cnt = 0;
                        memorySlot = 1;
                        closeConn = false;
                        // Ends when memorySlot passes the bound, which an "empty" reply forces, or
                        // when closeConn is raised by a cancel or by another request.
                        while (memorySlot < maxMemorySlots + 2 && !closeConn) // Go through
                        {
                            Thread.Sleep(500);
                            if (responseReceived)
                            {
                                // For slot 1 the line is "MK+USER=1\r\n"; memorySlot then points
                                // at the slot to ask next.
                                line = "MK+USER=" + memorySlot.ToString() + "\r\n";
                                memorySlot++;
                                responseReceived = false;
                                response.Insert(0, "send: " + line.Trim() + "\n");
                                S_port.WriteLine(line);
                                cnt = 0;
                            }
                            else
                            {
                                //If no response is given
                                if (cnt > 5)
                                {
                                    // With no reply, cnt grows by one per 500 ms pass; the pass
                                    // that finds it above 5 resets it and moves memorySlot back,
                                    // so the next pass asks the same slot again, about 3.5 s after
                                    // the send.
                                    responseReceived = true;
                                    memorySlot--;
                                    cnt = 0;
                                }
                                cnt++;
                            }
                        }
                        // Closing here ends the read; the using block disposes the port as well.
                        try
                        {
                            S_port.Close();
                            reading = false;
                            pingConnectionTimer.Start();
                            return;
                        }
                        catch (Exception)
                        {
                            reading = false;
                            pingConnectionTimer.Start();
                            return;
                        }
                    }
                    catch (Exception)
                    {
                        response.Insert(0, "Exception (2)");
                        reading = false;
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    response.Insert(0, "Exception (3)");
                    reading = false;
                }
            }


        }
   

        /**
            Function which sorts connected COM ports, to start connecting procedure 
            from the current COM port, since it is the USED COM port last time.
        **/
        private static void resortComPorts(string[] ports)
        {
            // Swaps the saved modem port with the first entry, in place, so the search tries it
            // first. For ["COM3","COM5","COM7"] with COM5 saved the result is
            // ["COM5","COM3","COM7"]; if the name is absent the order is unchanged.
            if (ports.Contains(gsmPortName))
            {
                int index = Array.IndexOf(ports, gsmPortName);
                string zeroString = ports[0];
                ports[0] = gsmPortName;
                ports[index] = zeroString;
            }
        }

        /**
            Function which tries to connect and then ping over to gsm modem.
            Sets the proper flags of connection state change.
        **/
        private static void connectTest()
        {
            // Runs on a worker thread in two phases: it searches the ports for a modem, then dials
            // deviceNumber through it. Results arrive through DataReceived_Connect, and the method
            // reports by setting gsmConnected, gsmLinked and connectionStateChanged for
            // checkButton_Tick.
            pingConnectionTimer.Stop();
            Application.Current.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (Action)delegate
            {
                Mouse.OverrideCursor = Cursors.Wait;
            });
            if (closeConn)
            {
                connectionResponse.Insert(0, "Connection closed\n");
                pingConnectionTimer.Start();
                Application.Current.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (Action)delegate
                {
                    Mouse.OverrideCursor = null;
                });
                return;
            }
            // Any earlier modem port is released before the search reopens ports.
            try { gsmSerialPort.Close(); } catch (Exception) { }

            ports = SerialPort.GetPortNames();
            resortComPorts(ports);
            connectionResponse.Insert(0, "Searching for GSM modem\n");

            foreach (string portName in ports)
            {
                
                response.Insert(0, portName + "\n");
                // Each port gets its own SerialPort inside a using block, so leaving an iteration
                // closes it.
                using (gsmSerialPort = new SerialPort
                                (portName, 9600, Parity.None, 8, StopBits.One))
                {
                    gsmSerialPort.Encoding = System.Text.Encoding.GetEncoding(1252);
                    gsmSerialPort.DataReceived += new SerialDataReceivedEventHandler(DataReceived_Connect);
                    gsmSerialPort.Handshake = Handshake.None;
                    gsmSerialPort.ReadTimeout = 600;
                    gsmSerialPort.WriteTimeout = 600;

                    try
                    {
                        //Open the device path.
                        if (!gsmSerialPort.IsOpen)
                        {
                            // A port that cannot be opened is skipped.
                            try { gsmSerialPort.Open(); }
                            catch (Exception) {
                                response.Insert(0, "Port already open\n");
                                continue;
                            }
                        }

                        try
                        {
                            gsmConnected = -1;
                            closeConn = false;
                            listenState = "connect";
                            // connect_cnt counts passes since the last write and connect_concnt
                            // counts writes that timed out. Each write gets three 500 ms passes;
                            // after two timeouts the command becomes MK+VER and after four the
                            // port is given up. A silent port thus gets AT+CSQ twice, MK+VER twice
                            // and about 8 s in all.
                            int connect_cnt = 0;
                            int connect_concnt = 0;
                            string command = "AT+CSQ\r\n";

                            while (!closeConn)
                            {
                                if (gsmConnected == -1) //not sent yet
                                {
                                    // Discarding both buffers keeps leftover bytes from being read
                                    // as the answer to this write.
                                    gsmSerialPort.DiscardInBuffer();
                                    gsmSerialPort.DiscardOutBuffer();
                                    gsmSerialPort.WriteLine(command);
                                    response.Insert(0, command.Trim() + "\n");
                                    connect_cnt = 0;
                                    gsmConnected = 0;
                                }
                                else if (gsmConnected == 1)//Modem found.
                                {
                                    // The modem's port is remembered even if the dial phase fails
                                    // afterwards.
                                    gsmPortName = gsmSerialPort.PortName;
                                    modemStateChanged = true;
                                    // If the version reply came through, the modem was already
                                    // linked to the device: the connection is recorded and the
                                    // method returns without dialing.
                                    if (gsmLinked == 1)
                                    {
                                        response.Insert(0, "GSM Connected\n");
                                        connectionStateChanged = true;
                                        currentPortName = gsmPortName;
                                        S_port = gsmSerialPort;
                                        saveConfigFile();
                                        pingConnectionTimer.Start();
                                        return;
                                    }
                                    break;
                                }
                                else if (gsmConnected == 0)
                                {
                                    if (connect_cnt > 1)
                                    {
                                        gsmConnected = -1;
                                        connect_concnt++;
                                        connect_cnt = 0;
                                        if(connect_concnt >= 2)
                                            command = "MK+VER\r\n";
                                        if(connect_concnt >= 4)
                                        {
                                            break;
                                        }
                                    }
                                    connect_cnt++;
                                }
                                Thread.Sleep(500);
                            }

                            if (closeConn)
                            {
                                pingConnectionTimer.Start();
                                Application.Current.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (Action)delegate
                                {
                                    Mouse.OverrideCursor = null;
                                });
                                return;
                            }

                            if (gsmConnected == -1) //Modem not found.
                            {
                                // No modem answered on this port; the search goes on with the next
                                // one.
                                continue;
                            }
                            else if (gsmConnected == 1) //Modem found.
                            {
                                response.Insert(0, "Modem found\n");
                                connectionResponse.Insert(0, "GSM modem found\n");
                            }
                            // Saves the port so the next search starts with it.
                            saveConfigFile();
                            Thread.Sleep(500);
                            
                            // A USB connection made in the meantime stops the method before
                            // dialing.
                            if (usbConnected == 1) return;
                                //-1 = not initiated, 0 = handshake in progress, 1 = completed
                                //Start the connection procedure with the device.

                            gsmLinked = -1;
                            listenState = "link";
                            int connectCnt = 0; //Count the connection tries. If 6 tries and not connects, reinit the ATD request.
                            int gsm_connect_cnt = 0; //Responses counter.

                            connectionResponse.Insert(0, "Establishing GSM Connection\n");
                            
                            // Dial loop, one pass per second. ATD is written when gsmLinked is -1,
                            // and a NO CARRIER or ERROR from the listener puts it back to -1 so
                            // the number is dialed again.
                            while (!closeConn)
                            {
                                Thread.Sleep(1000);
                                
                                if (gsmLinked == -1 && usbConnected != 1) //not sent yet
                                {
                                    string callcommand = "ATD" + deviceNumber + "\r\n";
                                    response.Insert(0, "send: " + callcommand);
                                    gsmSerialPort.DiscardInBuffer();
                                    gsmSerialPort.DiscardOutBuffer();
                                    gsmSerialPort.WriteLine(callcommand);
                                    gsm_connect_cnt = 0;
                                    gsmLinked = 0;
                                }
                                else if (gsmLinked == 1)//Connection established.
                                {
                                    break;
                                }
                                else if (gsmLinked == 0)//Handshake in progress.
                                {
                                    // While waiting, the pass count is shown on the GSM ring.
                                    // After about 50 passes without CONNECT, MK+VER is sent in
                                    // case the call came up silently and the listener switches to
                                    // link_check; with no version reply in roughly the next seven
                                    // passes the dial phase gives up.
                                    gsmprogressCounter = gsm_connect_cnt;
                                    if (gsm_connect_cnt > 50)
                                    {
                                        gsmSerialPort.WriteLine("MK+VER\r\n");
                                        response.Insert(0, "send: MK+VER\r\n");
                                        listenState = "link_check";
                                        connectCnt = 0;
                                        gsmLinked = 0;
                                        gsm_connect_cnt = 0;
                                    }
                                    gsm_connect_cnt++;
                                    
                                    if (listenState == "link_check")
                                    {
                                        if (connectCnt > 5)
                                        {
                                            connectCnt = 0;
                                            gsmConnected = -1;
                                            gsmLinked = -1;
                                            gsm_connect_cnt = 0;
                                            break;

                                        }
                                        connectCnt++;
                                    }
                                }
                                
                            }

                            // Connected: the modem port becomes the port for later commands, which
                            // reopen it by currentPortName.
                            if (gsmLinked == 1)
                            {
                                response.Insert(0, "GSM Connected\n");
                                connectionResponse.Insert(0, "GSM Connected\n");
                                connectionStateChanged = true;
                                currentPortName = gsmPortName;
                                S_port = gsmSerialPort;
                            }

                            try
                            {
                                // The port is closed after the dial phase either way, and the
                                // method then returns whether or not the link came up, so only the
                                // first port with a modem is dialed.
                                gsmSerialPort.Close();
                                if (gsmLinked != 1)
                                {
                                    gsmLinked = -1;
                                    connectionResponse.Insert(0, "GSM Connection failed\n");
                                    connectionStateChanged = true;
                                    gsmProgress = false;
                                    gsmLinkedChanged = true;
                                }

                                if (closeConn)
                                {
                                    pingConnectionTimer.Start();
                                    Application.Current.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (Action)delegate
                                    {
                                        Mouse.OverrideCursor = null;
                                    });
                                    return;
                                }

                                pingConnectionTimer.Start();
                                Application.Current.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (Action)delegate
                                {
                                    Mouse.OverrideCursor = null;
                                });
                                return;
                            }
                            catch (Exception)
                            {
                                pingConnectionTimer.Start();
                            }
                            
                        }
                        catch (Exception)
                        {
                            pingConnectionTimer.Start();
                            Application.Current.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (Action)delegate
                            {
                                Mouse.OverrideCursor = null;
                            });
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                        pingConnectionTimer.Start();
                        Application.Current.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (Action)delegate
                        {
                            Mouse.OverrideCursor = null;
                        });
                    }
                }
            }

            // Reached when no port produced a working link.
            if (gsmLinked != 1)
            {
                connectionResponse.Insert(0, "GSM Connection failed\n");
                gsmLinked = -1;
                connectionStateChanged = true;
                pingConnectionTimer.Start();
                Application.Current.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (Action)delegate
                {
                    Mouse.OverrideCursor = null;
                });
            }
        }


        /**
            Function which tries to connect to a device over USB.
            Sets the proper flags of connection state change.
        **/
        private static void connectTestUSB()
        {
            // Worker started by connectDeviceBtn_Click. It tries each port for a device answering
            // MK+VER directly and, if none answers or USB is disabled, starts connectTest on a new
            // thread for the GSM route.
            if (closeConn)
            {
                connectionResponse.Insert(0, "Connection closed\n");
                return;
            }
            try { usbSerialPort.Close(); } catch (Exception) { }

            ports = SerialPort.GetPortNames();

            if (usbEnabled)
            {
                connectionResponse.Insert(0, "Establishing USB Connection\n");
            }
            else
            {
                // gsmLinked 0 is neither connected nor failed, so checkButton_Tick leaves the GSM
                // indicators alone while the GSM search runs.
                gsmLinked = 0;
                connectionStateChanged = true;
                new Thread(connectTest).Start();
                return;
            }
            foreach (string portName in ports)
            {
                
                response.Insert(0, portName + "\n");
                using (usbSerialPort = new SerialPort
                                (portName, 9600, Parity.None, 8, StopBits.One))
                {
                    usbSerialPort.Encoding = System.Text.Encoding.GetEncoding(1252);
                    usbSerialPort.DataReceived += new SerialDataReceivedEventHandler(USB_DataReceived_Connect);
                    usbSerialPort.Handshake = Handshake.None;
                    usbSerialPort.ReadTimeout = 600;
                    usbSerialPort.WriteTimeout = 600;

                    try
                    {
                        //Open the device path.
                        if (!usbSerialPort.IsOpen)
                        {
                            // If the open fails the loop still runs; the write then throws, the
                            // inner catch ends this port and the search moves on.
                            try { usbSerialPort.Open(); }
                            catch (Exception) { response.Insert(0, "Port already open\n"); }
                        }

                        try
                        {
                            usbConnected = -1;
                            listenState = "connect";
                            // Each pass sleeps 500 ms, writes MK+VER if nothing is pending and
                            // counts that write at once, so the second pass writes again and then
                            // leaves the loop. A port thus has about one 500 ms sleep to answer
                            // the first MK+VER.
                            int connect_cnt = 0;
                            int connect_concnt = 0;

                            while (!closeConn)
                            {
                                Thread.Sleep(500);

                                if (usbConnected == -1) //not sent yet
                                {
                                    usbSerialPort.WriteLine("MK+VER\r\n");
                                    response.Insert(0, "send: MK+VER\r\n");
                                    usbConnected = 0;
                                }
                                if (usbConnected == 1)//Connection established.
                                {
                                    usbPortName = usbSerialPort.PortName;
                                    break;
                                }
                                else if (usbConnected == 0) //Handshake in progress.
                                {
                                    usbprogressCounter = connect_cnt;

                                    connect_cnt += 1;
                                    if (connect_cnt > 0)
                                    {
                                        connect_concnt++;
                                        usbConnected = -1;
                                        if(connect_concnt >= 2)
                                        {
                                            break;
                                        }
                                        
                                    }
                                }

                            }

                            // The port is closed after success too; later commands reopen it by
                            // usbPortName.
                            if (usbConnected == 1)
                            {
                                response.Insert(0, "USB Connected");
                                connectionResponse.Insert(0, "USB Connected\n");
                                S_port = usbSerialPort;
                                currentPortName = usbPortName;
                                Thread.Sleep(500);
                                try
                                {
                                    usbSerialPort.Close();
                                    return;
                                }
                                catch (Exception) { }
                            }
                            try { usbSerialPort.Close(); } catch (Exception) { }
                        }
                        catch (Exception) { }
                    }
                    catch (UnauthorizedAccessException) { }

                }
            }
            // No port answered, so the GSM route is tried next.
            if (usbConnected != 1)
            {
                connectionResponse.Insert(0, "USB Connection failed\n");
                gsmLinked = 0;
                connectionStateChanged = true;
                new Thread(connectTest).Start();
            }
        }


        /**
            Function which sends the user numbers from table to the device over USB.
        **/
        //Send the given users list to the device over COM.
        private static void USBSend()
        {
            // Worker that replaces the device's user list over USB: it clears all users with
            // MK+USERRESET, then writes one MK+USER line per row of arrayData and waits for each
            // reply in SerialPort_DataReceived. Progress and failures flow back through
            // progressStatus, wrongResponse and wrongResponseString.
            pingConnectionTimer.Stop();
            writing = true;
            try { usbSerialPort.Close(); } catch (Exception) { writing = false; }

            response.Insert(0, usbPortName + "\n");
            Thread.Sleep(1000);
            using (usbSerialPort = new SerialPort
                                (usbPortName, 9600, Parity.None, 8, StopBits.One))
            {
                // Set before attaching the listener, which reads from S_port_data.
                S_port_data = usbSerialPort;
                usbSerialPort.Encoding = System.Text.Encoding.GetEncoding(1252);
                usbSerialPort.DataReceived += new SerialDataReceivedEventHandler(SerialPort_DataReceived);
                usbSerialPort.Handshake = Handshake.None;
                usbSerialPort.ReadTimeout = 500;
                usbSerialPort.WriteTimeout = 500;

                try
                {
                    //Open the device path.
                    if (!usbSerialPort.IsOpen)
                    {
                        try { usbSerialPort.Open(); }
                        catch (Exception)
                        {
                            response.Insert(0, "Exception (1)\n");
                            writing = false;
                            pingConnectionTimer.Start();
                            return;
                        }
                    }
                    int cnt = 0;
                    try
                    {
                        //Send device reset command.
                        listenState = "writereset";
                        // Reset loop of 500 ms passes; cnt counts passes without a confirmation
                        // across resends, so about 6 s without RESET end the send as cancelled.
                        reset = -1;
                        closeConn = false;
                        while (!closeConn)
                        {
                            Thread.Sleep(500);
                            if (reset == -1) //not sent yet
                            {
                                reset = 0;
                                usbSerialPort.WriteLine("MK+USERRESET\r\n");
                                response.Insert(0, "send: MK+USERRESET\n");
                            }
                            else if (reset == 1)//Reset confirmed.
                            {
                                break;
                            }
                            else
                            {
                                //If no response is given
                                if (cnt > 10)
                                {
                                    response.Insert(0, "Failed to send reset\n");
                                    writing = false;
                                    // userCancel makes the progress timer stop and show
                                    // "Cancelled".
                                    userCancel = true;
                                    pingConnectionTimer.Start();
                                    return;
                                }
                                cnt++;
                            }
                        }

                    }
                    catch (Exception)
                    {
                        writing = false;
                        response.Insert(0, "Failed to send reset\n");
                        userCancel = true;
                        pingConnectionTimer.Start();
                        return;
                    }
                    response.Insert(0, "Reset done\n");

                    // As in GSMSend, an empty table stops here, right after the user reset, and
                    // maxProgressStatus = 0 lets the progress timer finish on its next tick.
                    if (dataGridCount == 0)
                    {
                        writing = false;
                        pingConnectionTimer.Start();
                        maxProgressStatus = 0;
                        return;
                    }

                    //Loop through users, send each one.
                    try
                    {
                        listenState = "writeusers";
                        responseReceived = true;
                        string line = "";
                        string crcString;
                        responseLineContainer = "";
                        wrongResponseString = "";
                        cnt = 0;

                        //Loop through user lines in arrayData array.
                        wrongResponse = false;
                        int arrayCnt = 0;
                        int progress = 0;
                        // progress walks arrayData up to the trailing empty entry, which sends
                        // nothing and only waits for the reply to the last row.
                        while (progress < arrayData.Length && !closeConn)
                        {
                            Thread.Sleep(500);
                            if (responseReceived) //Device has given the answer, proceed
                            {
                                // arrayCnt and progress advance together, so after an ERROR reply
                                // arrayCnt - 1 is the index of the row just rejected. For rows 1
                                // to 5 with row 3 rejected, modifyArrayData(2) renumbers the
                                // entries from index 2 on, "3," is recorded, and the old row 4
                                // goes out as row 3.
                                if (wrongResponse) modifyArrayData(arrayCnt - 1);  

                                line = "MK+USER=" + arrayData[progress];

                                // The checksum covers the text after "MK+USER=" with any trailing
                                // '\r' trimmed and goes after a '*', so a row "1,12,A" is sent as
                                // "MK+USER=1,12,A*2D".
                                crcString = calculateChecksum(line.Trim());

                                line = line.Trim() + "*" + crcString + "\r\n";
                                if (wrongResponse && progress != 0) wrongResponseString += progress.ToString() + ",";
                                // The trailing empty entry is checked only after the failure
                                // bookkeeping above, so an ERROR for the last real row is still
                                // recorded before the loop ends.
                                if (arrayData[progress] == "") break;
                                arrayCnt++;
                                progress++;
                                responseReceived = false;
                                response.Insert(0, "send: " + line.Trim() + "\n");
                                wrongResponse = false;
                                usbSerialPort.WriteLine(line);

                                cnt = 0;
                            }
                            else
                            {
                                //If no response is given
                                if (cnt > 5)
                                {
                                    // After seven passes (about 3.5 s) without a reply, the port
                                    // is drained and the loop moves on to the next row; the
                                    // unanswered row is not sent again.
                                    cleanBuffer(usbSerialPort);
                                    responseReceived = true;
                                    cnt = 0;
                                }
                                cnt++;
                            }

                        }//while
                        // A short pause before closing gives the last reply time to reach the
                        // listener.
                        Thread.Sleep(200);
                        try
                        {
                            usbSerialPort.Close();
                            writing = false;
                            pingConnectionTimer.Start();
                            return;
                        }
                        catch (Exception)
                        {
                            writing = false;
                            response.Insert(0, "Exception (2)\n");
                        }

                    }
                    catch (ArgumentNullException)
                    {
                        writing = false;
                        response.Insert(0, "Failed to send\n");
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    response.Insert(0, "Exception (3)\n");
                    writing = false;
                }
            }
        }


        /**
           Function which sends a command-based request to a device, connected over COM.  
        **/
        //Function for sending COM commands.
        private static void sendCommandCOM()
        {
            // Generic worker for single requests. The caller sets listenState, COM_command and
            // currentPortName and raises closeConn before starting it; this method reopens the
            // port with COM_Command_listener, sends one command (eight in the setup state), waits
            // for each reply and then sets the follow-up flags that checkButton_Tick acts on.
            pingConnectionTimer.Stop();
            // Releases ports held by earlier workers; the 1 s pause gives them time to close.
            try { gsmSerialPort.Close(); usbSerialPort.Close(); } catch (Exception) { }
            Thread.Sleep(1000);
            try
            {
                Application.Current.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (Action)delegate
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                });
            }
            catch (Exception) { }

            // Without a port name there is nothing to open.
            if (currentPortName == "none" || currentPortName == "") return;
            bool portConf = false;
            // Up to four attempts, 1 s apart, to construct a SerialPort for the name; construction
            // does not open the port, and the object used below is created again in the using
            // block.
            for(int i = 0; i < 4; i++)
            {
                try
                {
                    S_port = new SerialPort
                            (currentPortName, 9600, Parity.None, 8, StopBits.One);
                    portConf = true;
                    break;
                }
                catch (Exception)
                {
                    response.Insert(0, "Error sending command\n");
                    Thread.Sleep(1000);
                    continue;
                }
            }
            if (!portConf) return;
            
            using (S_port = new SerialPort
                            (currentPortName, 9600, Parity.None, 8, StopBits.One))
            {
                S_port.Encoding = System.Text.Encoding.GetEncoding(1252);
                S_port_data = S_port;
                S_port.DataReceived += new SerialDataReceivedEventHandler(COM_Command_listener);
                S_port.Handshake = Handshake.None;
                S_port.ReadTimeout = 300;
                S_port.WriteTimeout = 300;

                try
                {
                    //Open the device path.
                    if (!S_port.IsOpen)
                    {
                        try { S_port.Open(); }
                        catch (Exception) {
                            response.Insert(0, "Failed to open port\n");
                            connectionResponse.Insert(0, "Failed to send command\n");
                            return;
                        }
                    }
                    try
                    {
                        // The caller raised closeConn before starting this thread; it stays raised
                        // through the 1 s pause above, which gives running loops time to see it
                        // and exit.
                        closeConn = false;
                        // In the setup and factorysettings states the listener later sets this to
                        // report success.
                        responseReceived = false;

                        int cmdsize = 0;
                        // The listed states send exactly one command and setup sends one per row
                        // of COM_commands, eight in all; any other state sends nothing and goes
                        // straight to the completion step.
                        if (listenState == "ATH" ||
                            listenState == "devicestatus" ||
                            listenState == "factorysettings" ||
                            listenState == "readsettings" ||
                            listenState == "setsimusers" ||
                            listenState == "loglist" ||
                            listenState == "logreset" ||
                            listenState == "userscount" ||
                            listenState == "activate" ||
                            listenState == "restartcontroller" ||
                            listenState == "logscount")
                            cmdsize = 1;
                        else if (listenState == "setup")
                            cmdsize = COM_commands.GetLength(0);

                        for (int i = 0; i < cmdsize; i++)
                        {
                            commandReceived = -1;
                            // This loop waits until the listener sets commandReceived to 1 or
                            // closeConn is raised. Any reply line restarts the count, and about 10
                            // s without one (more than 20 checks at 500 ms) fails the request.
                            int cnt = 0, received = responseContainer.Length;
                            while (!closeConn)
                            {
                                Thread.Sleep(500);
                                // The command goes out once per iteration of the outer loop; later
                                // passes only wait for the listener to move commandReceived to 1.
                                if (commandReceived == -1) //not sent yet
                                {
                                    commandReceived = 0;
                                    if (listenState == "setup")
                                    {
                                        // For row 0 with settingsVals[0] = "0" this builds
                                        // "MK+CMND=910\r\n".
                                        COM_command = COM_commands[i, 1] + settingsVals[i] + "\r\n";
                                        settingsResponse.Insert(0, "Setting " + COM_commands[i, 0] + "\n");
                                    }
                                    else if (listenState == "devicestatus")
                                    {
                                        connectionResponse.Insert(0, "Reading device status\n");
                                        settingsResponse.Clear();
                                        settingsResponse.Append("Reading device status\n");
                                    }
                                    else if (listenState == "factorysettings")
                                    {
                                        settingsResponse.Clear();
                                        settingsResponse.Append("Resetting to factory settings\n");
                                    }
                                    else if (listenState == "readsettings")
                                    {
                                        settingsResponse.Clear();
                                        settingsResponse.Append("Reading device settings\n");
                                    }
                                    else if (listenState == "restartcontroller")
                                    {
                                        settingsResponse.Clear();
                                        settingsResponse.Append("Resetting device\n");
                                    }

                                    // In the activate state the logged text hides the password,
                                    // which is only in COM_command.
                                    response.Insert(0, "send: " + (listenState == "activate" ? "MK+PASSW=***" : COM_command.Trim()) + "\n");
                                    S_port.WriteLine(COM_command);
                                }
                                else if (commandReceived == 1) //Response received.
                                {
                                    break;
                                }
                                else if (responseContainer.Length != received)
                                {
                                    received = responseContainer.Length;
                                    cnt = 0;
                                }
                                else if (++cnt > 20) throw new TimeoutException();
                            }
                            
                        }



                        // Completion step, reached when every command got its reply.
                        pingConnectionTimer.Start();
                        try
                        {
                            settingsResponse.Clear();
                            if (listenState == "devicestatus")
                            {
                                // The first status read after connecting marks the connection
                                // ready, which enables the device buttons in checkButton_Tick.
                                // After a factory reset or settings save the read instead chains a
                                // settings read.
                                if(!deviceConnectionReady && !forceSettingsUpdate) deviceConnectionReady = true;
                                settingsResponse.Append("Device status updated\n");
                                connectionResponse.Insert(0, "Device status updated\n");
                                if (forceSettingsUpdate) checkDeviceSettings = true;
                            }
                            else if (listenState == "activate")
                            {
                                checkDeviceStatus = true;
                            }
                            else if (listenState == "setup")
                            {
                                // Both outcomes read the status again; only the message differs.
                                if (responseReceived)
                                {
                                    checkDeviceStatus = true;
                                    settingsResponse.Append("Device settings updated\n");
                                }
                                else
                                {
                                    settingsResponse.Append("Failed to update settings\n");
                                    checkDeviceStatus = true;
                                }
                            }
                            else if (listenState == "logscount")
                            {
                                // The count is in; checkButton_Tick now asks for the log list.
                                logsCountRead = true;
                            }
                            else if (listenState == "factorysettings")
                            {
                                checkDeviceStatus = true;
                                settingsResponse.Append("Factory settings reset\n");
                            }
                            else if (listenState == "readsettings")
                                settingsResponse.Append("Device settings updated\n");
                            else if (listenState == "restartcontroller")
                                settingsResponse.Append("Device has been reset\n");
                            Application.Current.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (Action)delegate
                            {
                                Mouse.OverrideCursor = null;
                            });
                            // Closing ends the request; the using block also disposes the port.
                            S_port.Close();
                            return;
                        }
                        catch (Exception)
                        {
                            response.Insert(0, "Exception (2)\n");
                            deviceConnectionReady = true;
                            connectionResponse.Insert(0, "Failed to send command\n");
                            return;
                        }
                    }
                    catch (Exception)
                    {
                        // Also reached on the TimeoutException from the wait loop.
                        connectionResponse.Insert(0, "Failed to send command\n");
                        response.Insert(0, "Exception (3)\n");
                        pingConnectionTimer.Start();
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    response.Insert(0, "Exception (4)\n");
                }
            }
        }


        /**
           Function for sending out connection ping to device.
        **/
        private static void sendConnectionPing()
        {
            // Checks the GSM link by opening the modem port, writing MK+VER and waiting for
            // Ping_Listener. After ten waiting passes of 500 ms (about 5.5 s) with no version
            // reply, gsmLinked becomes -1. If the port cannot be opened, for example because a
            // worker is using it, the method returns and changes nothing.
            using (S_port = new SerialPort
                            (gsmPortName, 9600, Parity.None, 8, StopBits.One))
            {
                S_port.Encoding = System.Text.Encoding.GetEncoding(1252);
                // Ping_Listener reads S_port_data, so it must point at this port first.
                S_port_data = S_port;
                S_port.DataReceived += new SerialDataReceivedEventHandler(Ping_Listener);
                S_port.Handshake = Handshake.None;
                S_port.ReadTimeout = 300;
                S_port.WriteTimeout = 300;

                try
                {
                    //Open the device path.
                    if (!S_port.IsOpen)
                    {
                        try { S_port.Open(); }
                        catch (Exception)
                        {
                            return;
                        }
                    }
                    try
                    {
                        commandReceived = -1;
                        int cnt = 0;
                        while (!closeConn)
                        {
                            Thread.Sleep(500);
                            if (commandReceived == -1) //not sent yet
                            {
                                commandReceived = 0;
                                response.Insert(0, "send (ping): MK+VER\n");
                                S_port.WriteLine("MK+VER\r\n");
                            }
                            else if(commandReceived == 0)
                            {
                                cnt++;
                                if (cnt > 9)
                                {
                                    gsmLinked = -1;
                                    break;
                                }
                            }
                            else if (commandReceived == 1) //Connection established.
                            {
                                break;
                            }
                        }
                        try
                        {
                            S_port.Close();
                            return;
                        }
                        catch (Exception)
                        {

                            return;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
        


        //Send the given users list to the device over GSM.
        private static void GSMSend()
        {
            // GSM counterpart of USBSend with longer waits: it opens the modem port, clears users
            // with MK+USERRESET, then sends one checksummed MK+USER line per row and waits for
            // each reply in SerialPort_DataReceived.
            writing = true;
            pingConnectionTimer.Stop();
            try { gsmSerialPort.Close(); } catch (Exception) { writing = false; }
            using (gsmSerialPort = new SerialPort
                            (gsmPortName, 9600, Parity.None, 8, StopBits.One))
            {
                gsmSerialPort.Encoding = System.Text.Encoding.GetEncoding(1252);
                S_port_data = gsmSerialPort;
                gsmSerialPort.DataReceived += new SerialDataReceivedEventHandler(SerialPort_DataReceived);
                gsmSerialPort.Handshake = Handshake.None;
                gsmSerialPort.ReadTimeout = 500;
                gsmSerialPort.WriteTimeout = 500;

                try
                {
                    //Open the device path.
                    bool opened = false;
                    // Each pass waits 1 s before trying to open. The loop ends once the port is
                    // open, and the method returns when the fourth try has failed.
                    for(int i = 0; i < 4; i++)
                    {
                        Thread.Sleep(1000);
                        Application.Current.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (Action)delegate
                        {
                            Mouse.OverrideCursor = Cursors.Wait;
                        });
                        if (!gsmSerialPort.IsOpen)
                        {
                            try
                            {
                                gsmSerialPort.Open();
                                opened = true;
                            }
                            catch (Exception) { }
                        }
                        if (opened) break;
                        // After the fourth failed open the send is abandoned; progressStatus is
                        // set to the maximum so the progress timer ends on its next tick.
                        if (i == 3)
                        {
                            try
                            {
                                gsmSerialPort.Close();
                                progressStatus = maxProgressStatus;
                                pingConnectionTimer.Start();
                                return;
                            }
                            catch (Exception)
                            {
                                progressStatus = maxProgressStatus;
                                response.Insert(0, "Failed to open port (1)\n");
                                pingConnectionTimer.Start();
                                return;
                            }
                        }
                    }
                    int cnt = 0;
                    try
                    {
                        //Send device reset command.
                        listenState = "writereset";
                        // Same reset loop as USBSend with a longer wait: about 11 s without RESET
                        // end the send as cancelled.
                        reset = -1;
                        closeConn = false;
                        while (!closeConn)
                        {
                            Thread.Sleep(500);
                            if (reset == -1) //not sent yet
                            {
                                reset = 0;
                                gsmSerialPort.WriteLine("MK+USERRESET\r\n");
                                response.Insert(0, "send: MK+USERRESET\n");
                            }
                            else if (reset == 1)//Reset confirmed.
                            {
                                break;
                            }
                            else
                            {
                                //If no response is given
                                if (cnt > 20)
                                {
                                    response.Insert(0, "Failed to reset users\n");
                                    writing = false;
                                    userCancel = true;
                                    pingConnectionTimer.Start();
                                    return;
                                }
                                cnt++;
                            }
                        }

                    }
                    catch (Exception)
                    {
                        response.Insert(0, "Exception (5)\n");
                        writing = false;
                        userCancel = true;
                        pingConnectionTimer.Start();
                        return;
                    }
                    response.Insert(0, "Reset done\n");

                    // An empty table stops after the reset, as in USBSend; the cursor is also
                    // restored here.
                    if (dataGridCount == 0)
                    {
                        writing = false;
                        pingConnectionTimer.Start();
                        Application.Current.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (Action)delegate
                        {
                            Mouse.OverrideCursor = null;
                        });
                        maxProgressStatus = 0;
                        return;
                    }
                    //Loop through users, send each one.
                    try
                    {
                        listenState = "writeusers";
                        responseReceived = true;
                        retry = false;
                        string line = "", crcString = "";
                        responseLineContainer = "";

                        cnt = 0;
                        wrongResponse = false;
                        wrongResponseString = "";

                        //Loop through user lines in arrayData array.
                        int arrayCnt = 0;
                        int progress = 0;

                        while (progress < arrayData.Length && !closeConn)
                        {
                            Thread.Sleep(500);



                            if (responseReceived) //Device has given the answer, proceed
                            {
                                // Same renumbering as in USBSend: after an ERROR reply the
                                // remaining rows move down one slot and the failed position is
                                // recorded.
                                if (wrongResponse) modifyArrayData(arrayCnt - 1);
                                line = "MK+USER=" + arrayData[progress];

                                crcString = calculateChecksum(line.Trim());

                                line = line.Trim() + "*" + crcString + "\r\n";

                                if (wrongResponse && progress != 0) wrongResponseString += progress.ToString() + ",";
                                if (arrayData[progress] == "") break;
                                arrayCnt++;
                                progress++;
                                responseReceived = false;
                                response.Insert(0, "send: " + line.Trim() + "\n");
                                wrongResponse = false;
                                // Write rather than WriteLine, since the line already ends in
                                // "\r\n".
                                gsmSerialPort.Write(line);
                                cnt = 0;
                            }
                            else
                            {
                                //If no response is given
                                if (cnt > 10)
                                {
                                    // After about 6 s without a reply, "No response" is logged,
                                    // the port drained and the loop moves on without resending the
                                    // row.
                                    response.Insert(0, "No response\n");
                                    retry = true;
                                    cleanBuffer(gsmSerialPort);
                                    responseReceived = true;
                                    cnt = 0;
                                }
                                cnt++;
                            }

                        }//while

                        // Waits 2 s before closing so the last reply can be read.
                        Thread.Sleep(2000);
                        try
                        {
                            gsmSerialPort.Close();
                            writing = false;
                            pingConnectionTimer.Start();
                            return;
                        }
                        catch (Exception)
                        {
                            response.Insert(0, "Failed to send (2)\n");
                            writing = false;
                            pingConnectionTimer.Start();
                        }
                    }
                    catch (ArgumentNullException)
                    {
                        response.Insert(0, "Failed to send(3)\n");
                        writing = false;
                        pingConnectionTimer.Start();
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    response.Insert(0, "Failed to send(4)\n");
                    writing = false;
                    pingConnectionTimer.Start();
                }
            }
        }
        /**
            Done with the device.
        **/






        /**
            Window on closing event
        **/
        // Handle the window closing event
        protected override void OnClosing(CancelEventArgs e)
        {
            // Stops the worker loops first, then hangs up the GSM call if one is up.
            closeConn = true;
            disconnectDevice();
            base.OnClosing(e);
        }
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            // After disconnecting, the 1 s pause gives the hang-up thread a moment before the
            // application shuts down.
            closeConn = true;
            pingConnectionTimer.Stop();
            disconnectDevice();
            Thread.Sleep(1000);
            Application.Current.Shutdown();
        }


        // Clear input fields on New btn press (Also serves CSV button)
        private void clearDeviceInfo()
        {
            deviceNumBox.Text = "";
            deviceNameBox.Text = "";
            commentsBox.Text = "";
        }


        // Create a new table on New btn press
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // An unsaved, non-empty table first needs confirmation; createNewConfirmOK_Click
            // finishes the action using dialogContext.
            if (dataGrid.Items.Count > 0 && !tableSaved)
            {
                dialogOverlay.Visibility = Visibility.Visible;
                clearTableConfirmDialog.Visibility = Visibility.Visible;
                createNewConfirmOK.Visibility = Visibility.Visible;
                createNewConfirmCancel.Visibility = Visibility.Visible;
                confirmText.Text = "      Existing table not saved. Pressing OK will overwrite all data.";
                dialogContext = "createtable";
            }
            else
            {
                myGridCollection.Clear();
                clearDeviceInfo();
                row_count = 1;
                DeviceTab.Visibility = Visibility.Visible;
                TableTab.Visibility = Visibility.Visible;
                DeviceTab.Focus();
            }
        }


        //Cancel action in confirmation dialog    
        private void createNewConfirmCancel_Click(object sender, RoutedEventArgs e)
        {
            dialogOverlay.Visibility = Visibility.Hidden;
            clearTableConfirmDialog.Visibility = Visibility.Hidden;
            createNewConfirmOK.Visibility = Visibility.Hidden;
            createNewConfirmCancel.Visibility = Visibility.Hidden;

        }


        //OK action in confirmation dialog    
        private void createNewConfirmOK_Click(object sender, RoutedEventArgs e)
        {
            dialogOverlay.Visibility = Visibility.Hidden;
            clearTableConfirmDialog.Visibility = Visibility.Hidden;
            createNewConfirmOK.Visibility = Visibility.Hidden;
            createNewConfirmCancel.Visibility = Visibility.Hidden;

            // Every confirmed action clears the table; clearing keeps the device fields, while new
            // and open also clear them, and open then reads a file.
            myGridCollection.Clear();
            row_count = 1;
            if (dialogContext == "cleartable")
            {
            }
            else
            {
                clearDeviceInfo();

                if (dialogContext == "createtable") DeviceTab.Focus();
                else if (dialogContext == "openfile") readDataFile();
            }
        }
        //Help panel opening
        private void Help_Button_Click(object sender, RoutedEventArgs e)
        {
            HelpTab.Visibility = Visibility.Visible;
            HelpTab.Focus();
        }

        //Open logs pane
        private void Logs_Button_Click(object sender, RoutedEventArgs e)
        {
            logsTab.Visibility = Visibility.Visible;
            logsTab.Focus();
        }

        //Open debug pane
        private void Debug_Button_Click(object sender, RoutedEventArgs e)
        {
            debugTab.Visibility = Visibility.Visible;
            debugTab.Focus();
        }

        // Clear button event in Table tab
        private void ClearTableButton(object sender, RoutedEventArgs e)
        {
            if (dataGrid.Items.Count > 0 && !tableSaved)
            {
                dialogOverlay.Visibility = Visibility.Visible;
                clearTableConfirmDialog.Visibility = Visibility.Visible;
                createNewConfirmOK.Visibility = Visibility.Visible;
                createNewConfirmCancel.Visibility = Visibility.Visible;
                confirmText.Text = "      Table is unsaved. Pressing OK will delete all data entries.";
                dialogContext = "cleartable";
            }
            else
            {
                clearUsersTable();
            }
        }

        //Clear the user table.
        private void clearUsersTable()
        {
            myGridCollection.Clear();
            row_count = 1;
        }

       
        // Show the Help panel
        private void CloseTabCommand(object sender, RoutedEventArgs e)
        {
            HelpTab.Visibility = Visibility.Visible;
            HelpTab.Focus();
        }


        //Change the tab
        private void button_Click_2(object sender, RoutedEventArgs e)
        {
            switchTabHelp();
            HelpTab.Visibility = Visibility.Hidden;
        }


        /**
          timer which refresh the response field in the UI with results from other thread.
        **/
        //Refresh the textbox with responses.
        private void response_Tick(object sender, EventArgs e)
        {
            // Copies the shared buffers to the UI on every tick; the worker threads only write the
            // buffers.
            testBox.Text = response.ToString();
            connectionInfoText.Text = connectionResponse.ToString();
            settingsResponseText.Text = settingsResponse.ToString();
            logsResponseText.Text = logResponse.ToString();
            gsmProgressRingText.Text = gsmprogressCounter.ToString();
            usbProgressRingText.Text = usbprogressCounter.ToString();
            if(readingLogs) logProgressText.Text = logsCountString.ToString();
        }

        /**
            function for processing the status report after sending Users over COM.
        **/
        private void analyseWrongResponse(bool userCancel)
        {
            // The parameter shadows the field of the same name. A list "3,7," splits into three
            // parts, so the count is 2 and the message reads "Failed to send 2 users: (3,7)" once
            // the trailing comma is removed.
            if (userCancel)
            {
                readSendText.Foreground = (Brush)converter.ConvertFromString("Red");
                readSendText.Text = "Cancelled";
                return;
            }

            readSendText.Foreground = (Brush)converter.ConvertFromString("Green");
            readSendText.Text = "Users " + usersString.ToLower() + " successfully";
            if (wrongResponseString != "")
            {
                readSendText.Foreground = (Brush)converter.ConvertFromString("Red");
                int i = wrongResponseString.Split(new[] { ',' }).Length - 1;
                string userWord = " user";
                if (i != 1) userWord += "s";

                wrongResponseString = "Failed to send " + i.ToString() + userWord + ": (" + wrongResponseString.Remove(wrongResponseString.Length - 1) + ")";

                Mouse.OverrideCursor = null;
                readSendText.Text = wrongResponseString;
            }
        }

        /**
            timer for updating progressbar and status field, while sending or reading users.
        **/
        //Keep track of progress while sending users to board.
        private void usersProgress_Tick(object sender, EventArgs e)
        {
            // Finishes when progressStatus reaches the maximum or the user cancelled; with
            // maxProgressStatus 0 it finishes on its next tick. After a read it rebuilds the table
            // from responseContainer.
            if (progressStatus >= maxProgressStatus || userCancel)
            {
                progressTimer.Stop();
                readSendText.Text = "";
                cancelUsersBtn.Content = "";
                usersProgressText.Text = "";
                analyseWrongResponse(userCancel);
                userCancel = false;
                SendToControllerButton.IsEnabled = true;
                askBtn2.IsEnabled = true;
                mainProgresssBar.Visibility = Visibility.Hidden;
                cancelUsersBtn.Visibility = Visibility.Hidden;
                Mouse.OverrideCursor = null;
                if (reading_in_progress) {
                    fillGridWithUsers();
                    reading_in_progress = false;
                }
            }
            else if (!closeConn)
            {
                Application.Current.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (Action)delegate
                {
                    // For 3 of 8 steps the bar shows 37.5.
                    mainProgresssBar.Value = 100 * (float)progressStatus / maxProgressStatus;
                });
                // The text appears only after the first step, for example "Sent 3 users" or "Read
                // 1 user".
                string userWord = usersString + " " + progressStatus + " user";
                if (progressStatus != 1) userWord += "s";
                if(progressStatus > 0) usersProgressText.Text = userWord;
            }
            
        }

        private void pingConnection_Tick(object sender, EventArgs e)
        {
            // Starts a ping and at once checks gsmLinked, which still holds the result of the
            // previous ping or connect; a lost link stops the timer and tells the UI to refresh.
            new Thread(sendConnectionPing).Start();
            if (gsmLinked != 1)
            {
                pingConnectionTimer.Stop();
                connectionStateChanged = true;
            }
        }


        /**
            An event happening every 500ms, to check for UI changes from other threads.
        **/
        //Main Button events happening every 0.5 seconds.
        private void checkButton_Tick(object sender, EventArgs e)
        {
            //timing the device session
            if (!flipTimer && timerEnabled)
            {
                // sessionTimerCounter advances on every second tick, once a second, while the
                // connection is active.
                flipTimer = true;
                sessionTimerCounter++;
                convertSessionTimer();
            }
            else
                flipTimer = false;


            // Second step of reading logs: the count is known, so the list itself is requested.
            if (logsCountRead)
            {
                logsCountRead = false;
                askLogsFromDevice();
            }



            // A command that changed the device asks here for a fresh status read.
            if (checkDeviceStatus)
            {
                checkDeviceStatus = false;
                deviceConnectionReady = true;
                getDeviceStatus();
            }
            // Chained after a status read that followed a factory reset or settings save.
            if (checkDeviceSettings)
            {
                forceSettingsUpdate = false;
                checkDeviceSettings = false;
                getDeviceSettings();
            }
            // End of a log read or clear; logResponseVal picks the message and is then reset.
            if (logResponseBit)
            {
                logResponseBit = false;
                readingLogs = false;
                if (logResponseVal == 1) logProgressText.Text = "Completed reading logs";
                else if(logResponseVal == 2) logProgressText.Text = "Completed clearing logs";
                logResponseVal = -1;
            }
            // The user mode command finished: on success the table is sent; on failure the
            // progress timer starts with userCancel set, so it ends as cancelled.
            if (sendUsersReady)
            {
                sendUsersReady = false;
                usermodeRadio2.IsChecked = true;
                if (sendUsersReadySuccess) sendUsersAfterUsermode();
                else
                {
                    userCancel = true;
                    progressTimer.Start();
                }
            }
            if (deviceStatusReady)
            {
                deviceStatusReady = false;
                // Fields 0 to 7 of the status reply fill both panels; field 8 is shown only when
                // the reply had it.
                textBlock15.Text = deviceStatusArray[0].Trim();
                textBlock25.Text = deviceStatusArray[1].Trim();
                textBlock26.Text = deviceStatusArray[2].Trim();
                textBlock27.Text = deviceStatusArray[3].Trim();
                textBlock28.Text = deviceStatusArray[4].Trim();
                textBlock29.Text = deviceStatusArray[5].Trim();
                textBlock30.Text = deviceStatusArray[6].Trim();
                textBlock31.Text = deviceStatusArray[7].Trim();


                textBlock33.Text = deviceStatusArray[0].Trim();
                textBlock34.Text = deviceStatusArray[1].Trim();
                textBlock35.Text = deviceStatusArray[2].Trim();
                textBlock36.Text = deviceStatusArray[3].Trim();
                textBlock37.Text = deviceStatusArray[4].Trim();
                textBlock38.Text = deviceStatusArray[5].Trim();
                textBlock39.Text = deviceStatusArray[6].Trim();
                textBlock40.Text = deviceStatusArray[7].Trim();
                if (deviceStatusArray.Length > 8)
                {
                    textBlock42.Text = deviceStatusArray[8].Trim();
                    textBlock41.Text = deviceStatusArray[8].Trim();
                }


                // Field 1 carries the security state. Substring(7) removes its first seven
                // characters for the displayed text, so the field must be at least seven
                // characters long.
                string statusText = deviceStatusArray[1];

                // The checks run in this order: "Not Secured" counts as active, "Not Active" as
                // inactive, and anything else as active.
                if (statusText.Contains("Not Secured"))
                {
                    deviceActive = true;
                    topBarActivatedText.Text = "Device not secured";
                    deviceActivatedText.Foreground = (Brush)converter.ConvertFromString("Red");
                }
                else if (statusText.Contains("Not Active"))
                {
                    deviceActive = false;
                    topBarActivatedText.Text = "Device not active";
                    deviceActivatedText.Foreground = (Brush)converter.ConvertFromString("Red");
                }
                else
                {
                    deviceActive = true;
                    topBarActivatedText.Text = "Device active";
                    deviceActivatedText.Foreground = (Brush)converter.ConvertFromString("#FF00B908");
                }

                deviceActivatedText.Text = "Device security state: " + statusText.Substring(7);
                Mouse.OverrideCursor = null;
            }
            if (deviceSettingsReady)
            {
                deviceSettingsReady = false;
                // Settings fields by index: 0 user mode, 1 relay pulse, 2 autostatus, 3 ATA delay,
                // 4 relay SMS mode, 5 relay button mode, 6 autoreset, 7 owner number. Each radio
                // group falls through to its last button for a value not listed.
                ownerNumBox.Text = deviceSettingsArray[7];
                relaypulseText.Text = deviceSettingsArray[1];
                autoresetText.Text = deviceSettingsArray[6];
                autostatusText.Text = deviceSettingsArray[2];
                atadelayText.Text = deviceSettingsArray[3];

                if (deviceSettingsArray[0] == "0") usermodeRadio1.IsChecked = true;
                else usermodeRadio2.IsChecked = true;

                if (deviceSettingsArray[4] == "0") relaysmsRadio1.IsChecked = true;
                else if (deviceSettingsArray[4] == "1") relaysmsRadio2.IsChecked = true;
                else relaysmsRadio3.IsChecked = true;

                if (deviceSettingsArray[5] == "0") relaybuttonRadio1.IsChecked = true;
                else if (deviceSettingsArray[5] == "1") relaybuttonRadio2.IsChecked = true;
                else if (deviceSettingsArray[5] == "2") relaybuttonRadio3.IsChecked = true;
                else relaybuttonRadio4.IsChecked = true;
            }
            if (modemStateChanged && gsmConnected == 1)
            {
                modemStateChanged = false;
                // Stays empty until a +CSQ reply has been parsed.
                if (signalStrength == "") signalStrength = "unknown";
                modemInfoText.Text = "Modem signal quality: " + signalStrength + "%";
            }
            if (connectionStateChanged)
            {
                connectionStateChanged = false;
                // When either link is up, a status read is started; its completion raises
                // deviceConnectionReady, which enables the buttons further down.
                if (usbConnected == 1 || gsmLinked == 1)
                {
                    deviceConnectionReady = false;
                    getDeviceStatus();
                }
                if (usbConnected == 1)
                {
                    changeUSBConnectButtonsColor("connected");
                    modemInfoText.Text = "Modem not connected";
                }
                else if (usbConnected == -1)
                {
                    gsmConnectionProgressRing.Visibility = Visibility.Visible;
                    gsmProgressRingText.Visibility = Visibility.Visible;
                    gsmUserConnectionProgressRing.Visibility = Visibility.Visible;
                    changeUSBConnectButtonsColor("disconnected");
                }
                if (gsmLinked == 1)
                {
                    changeGSMConnectButtonsColor("connected");
                    pingConnectionTimer.Start();
                }
                else if (gsmLinked == -1)
                    changeGSMConnectButtonsColor("disconnected");
                // With neither link up, the device actions are disabled and only Connect stays
                // enabled.
                if (usbConnected != 1 && gsmLinked != 1)
                {
                    topBarConnectionText.Text = "Device not connected";
                    timerEnabled = false;
                    activateDeviceBtn.IsEnabled = false;
                    askBtn2.IsEnabled = false;
                    SendToControllerButton.IsEnabled = false;
                    connectDeviceBtn.IsEnabled = true;
                    resetFactoryBtn.IsEnabled = false;
                    readDeviceSettingsBtn.IsEnabled = false;
                    saveNewSettingsBtn.IsEnabled = false;
                    readDeviceInfoBtn.IsEnabled = false;
                    restartControllerBtn.IsEnabled = false;
                    askLogsBtn.IsEnabled = false;
                    saveLogsBtn.IsEnabled = false;
                    deleteLogsbtn.IsEnabled = false;
                    sessionTimerCounter = 0;
                }

            }
            if (deviceConnectionReady && (usbConnected == 1 || gsmLinked == 1))
            {
                // Runs once per confirmed connection because it clears the flag; the session clock
                // restarts from zero.
                deviceConnectionReady = false;
                topBarConnectionText.Text = "Device connected";
                sessionTimerCounter = 0;
                timerEnabled = true;
                activateDeviceBtn.IsEnabled = true;
                askBtn2.IsEnabled = true;
                SendToControllerButton.IsEnabled = true;
                connectDeviceBtn.IsEnabled = false;
                resetFactoryBtn.IsEnabled = true;

                readDeviceSettingsBtn.IsEnabled = true;
                saveNewSettingsBtn.IsEnabled = true;
                readDeviceInfoBtn.IsEnabled = true;
                restartControllerBtn.IsEnabled = true;
                askLogsBtn.IsEnabled = true;
                saveLogsBtn.IsEnabled = true;
                deleteLogsbtn.IsEnabled = true;

                if (usbConnected == 1) changeUSBConnectButtonsColor("connected");
                if (gsmLinked == 1) {
                    changeGSMConnectButtonsColor("connected");
                    pingConnectionTimer.Start();
                }
            }

        }
        #region CSV file handling


        //If it is the first tab, show context menu, else create new table
        private void OpenFileButton(object sender, RoutedEventArgs e)
        {
            // Like New: an unsaved table needs confirmation, after which createNewConfirmOK_Click
            // calls readDataFile.
            if (dataGrid.Items.Count > 0 && !tableSaved)
            {
                dialogOverlay.Visibility = Visibility.Visible;
                clearTableConfirmDialog.Visibility = Visibility.Visible;
                createNewConfirmOK.Visibility = Visibility.Visible;
                createNewConfirmCancel.Visibility = Visibility.Visible;
                confirmText.Text = "      Existing table not saved. Pressing OK will overwrite all data.";
                dialogContext = "openfile";
            }
            else
            {
                myGridCollection.Clear();
                row_count = 1;
                readDataFile();
            }
        }


        //Open IO panel to read the file
        public void openFileFromDisk()
        {
            // Loads a plain CSV table into the grid, appending to the current rows. FileName is
            // the first selected file, so only that one is read.
            Microsoft.Win32.OpenFileDialog open_file_dialog = new Microsoft.Win32.OpenFileDialog();
            open_file_dialog.InitialDirectory = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            open_file_dialog.Multiselect = true;
            open_file_dialog.Filter = "Text files (*.txt)|*.txt";
            open_file_dialog.RestoreDirectory = true;
            if (open_file_dialog.ShowDialog() == true)
            {
                newTableName = getFileName(open_file_dialog.FileName);
                tableNameText.Text = "File name: " + newTableName;

                try
                {
                    string[] stringArray;
                    int boundary = 0;
                    foreach (var line in File.ReadLines(open_file_dialog.FileName))
                    {
                        // The last two fields are taken as number and name, so "1,12,A" adds
                        // number "12" and name "A". A line with fewer than two fields throws, and
                        // the catch stops reading the rest of the file.
                        stringArray = line.Split(new[] { ',' }, StringSplitOptions.None);
                        boundary = stringArray.Length - 2;
                        addNewGridItem(row_count++, stringArray[boundary], stringArray[boundary + 1]);
                    }
                }
                catch (Exception ) { ProgressText.Text = "Invalid file structure"; }
            }
            TableTab.Visibility = Visibility.Visible;
            TableTab.Focus();
            tableSaved = true;
        }


        //Find the file name
        public string getFileName(string full_path)
        {
            // The index of the first backslash in the reversed path is the length of the last path
            // segment. For "C:\data\t.txt" that index is 5, so the result is "t.txt". A path
            // without a backslash gives -1 and Substring throws.
            string reverse = Reverse(full_path);
            int file_name_length = reverse.IndexOf('\\');
            string file_name = full_path.Substring(full_path.Length - file_name_length);
            return file_name;
        }


        // Mirror the string
        public string Reverse(string text)
        {
            // Builds the mirror one character at a time, so "abc" becomes "cba".
            char[] cArray = text.ToCharArray();
            string reverse = String.Empty;
            for (int i = cArray.Length - 1; i > -1; i--)
            {
                reverse += cArray[i];
            }
            return reverse;
        }
        #endregion

        //Add new user entry into table.
        private void addNewUserEntry()
        {
            // The number must have at least three characters; the name may be empty. On an error
            // readSendText turns red and no row is added.
            if (InsertNumberTextBox.Text == "")
            {
                readSendText.Foreground = (Brush)converter.ConvertFromString("Red");
                readSendText.Text = "No user number";
                return;
            }
            if (InsertNumberTextBox.Text.Length < 3)
            {
                readSendText.Foreground = (Brush)converter.ConvertFromString("Red");
                readSendText.Text = "User number too short";
                return;
            }
            readSendText.Text = "";
            addNewGridItem(row_count++, InsertNumberTextBox.Text, InsertNameTextBox.Text);
            InsertNameTextBox.Text = "";
            InsertNumberTextBox.Text = "";
            // Focus returns to the number box so the next entry can be typed at once.
            InsertNumberTextBox.Focus();

            tableSaved = false;
        }


        //Event for pressing "Add new" button in table tab.
        private void newEntryButton_Click(object sender, RoutedEventArgs e)
        {
            addNewUserEntry();
        }

        //Changes device to SMS mode.
        private void updateUserMode()
        {
            // First step of sending users. It writes "MK+CMND=921", the user mode row of
            // COM_commands with value 1; the listener raises sendUsersReady on the reply, and
            // checkButton_Tick then calls sendUsersAfterUsermode. The text has no "\r\n", so
            // WriteLine ends it with the port's NewLine.
            closeConn = true;
            maxProgressStatus = 1;
            //Build the packet to send.
            COM_command = "MK+CMND=921";
            listenState = "setsimusers";
            if (gsmLinked == 1)
                currentPortName = gsmPortName;
            else if (usbConnected == 1)
                currentPortName = usbPortName;
            else return;
            new Thread(sendCommandCOM).Start();
        }


        /**
            Function for modifying an array by removing an item with an index and shifting all items
            down with 1 cell.
        **/
        private static void modifyArrayData(int index)
        {
            // Renumbers every row from index onwards by subtracting one from its row number. It
            // stops at the first empty entry, which ends the clipboard rows.
            for (int i = 0; i < arrayData.Length; i++)
            {
                if(i >= index)
                {
                    string item = arrayData[i];
                    if (item == "") return;
                    // The row number is everything before the first comma, so "12,..." becomes
                    // "11,...".
                    int comma = item.IndexOf(',');
                    // Convert.ToInt32 needs the text before the first comma to be a number, as it
                    // is for rows copied from the table.
                    int ind = Convert.ToInt32(item.Substring(0, comma));
                    ind -= 1;
                    arrayData[i] = ind.ToString() + item.Substring(comma);
                }
            }
        }


        /**
            Function for preparing the user list from table and calling for actual sending.
        **/
        //Send the users to the device.
        private void sendUsersAfterUsermode()
        {
            // Second step of sending users. It copies the table to the clipboard as CSV to build
            // arrayData, sets up the progress display and starts USBSend or GSMSend, preferring
            // USB. An empty table still starts the sender, which then only clears the device's
            // users.
            closeConn = true;
            dataGridCount = dataGrid.Items.Count;
            if (dataGridCount > 0)
            {
                // Select all, copy without headers and read back the CSV text; this is how rows
                // become "row,number,name" lines.
                dataGrid.SelectAllCells();
                dataGrid.ClipboardCopyMode = DataGridClipboardCopyMode.ExcludeHeader;
                ApplicationCommands.Copy.Execute(null, dataGrid);
                dataGrid.UnselectAllCells();

                // Get the text for review
                string result = (string)Clipboard.GetData(DataFormats.CommaSeparatedValue);
                try { arrayData = result.Split(new[] { '\n' }); }
                catch (NullReferenceException ) { response.Insert(0, "No data to send\n"); return; }
                // The split leaves one empty entry after the last row, so the step count is one
                // less than the entry count.
                maxProgressStatus = arrayData.Length - 1;
                readSendText.Text = "Sending users to device";
                mainProgresssBar.Visibility = Visibility.Visible;
                usersString = "Sent";
            }
            else { usersString = "Cleared"; }

            progressStatus = 0;
            progressTimer.Start();

            Application.Current.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (Action)delegate
            {
                mainProgresssBar.Value = 0;
            });

            //Start here the send thread
            if (usbConnected == 1) new Thread(USBSend).Start();
            else if (gsmLinked == 1) new Thread(GSMSend).Start();
            else return;
            Mouse.OverrideCursor = Cursors.Wait;
        }


        // Send the user list from "Table" tab to the device connected.
        private void SendToControllerButton_Click(object sender, RoutedEventArgs e)
        {
            // Starts the send chain: updateUserMode, then, once the device accepts user mode 1,
            // sendUsersAfterUsermode and the send thread. The send and read buttons stay disabled
            // until usersProgress_Tick finishes.
            if (!deviceActive)
            {
                readSendText.Foreground = (Brush)converter.ConvertFromString("Red");
                readSendText.Text = "Device not active";
                return;
            }
            if (usbConnected != 1 && gsmLinked != 1) return;
            Mouse.OverrideCursor = Cursors.Wait;
            userCancel = false;

            SendToControllerButton.IsEnabled = false;
            askBtn2.IsEnabled = false;
            readSendText.Foreground = (Brush)converter.ConvertFromString("Black");
            readSendText.Text = "Clearing current users on device";
            cancelUsersBtn.Content = "Cancel send";
            usersProgressText.Text = "";
            cancelUsersBtn.Visibility = Visibility.Visible;
            updateUserMode();
        }

        //When removing users, reset and recalculate the indexes
        private void resetDatagridIndexes()
        {
            // Renumbers the table after rows are removed by copying it out as CSV and adding every
            // row back. Each row gets a "MK+USER:" prefix so addDataGridLine parses it as it
            // parses device replies; the old row number is dropped and row_count numbers the rows
            // again from 1.
            dataGrid.SelectAllCells();
            if (dataGrid.SelectedItems.Count == 0) return;
            dataGrid.ClipboardCopyMode = DataGridClipboardCopyMode.ExcludeHeader;
            ApplicationCommands.Copy.Execute(null, dataGrid);
            dataGrid.UnselectAllCells();

            // Get the text for review
            string result = (string)Clipboard.GetData(DataFormats.CommaSeparatedValue);
            try { arrayData = result.Split(new[] { '\n' }); }
            catch (NullReferenceException) { response.Insert(0, "No data to send\n"); return; }
            myGridCollection.Clear();
            foreach (string line in arrayData)
            {
                int index = line.IndexOf(',');
                // Skips the trailing empty entry and fragments too short to be a row.
                if (line.Length > 2)
                {
                    addDataGridLine("MK+USER:" + line, false);
                    response.Append(line.Trim() + " " + index.ToString() + "\n");
                }
            }
        }


        //Removing user lines from table and reset indexes after that.
        private void RemoveSelected_Click(object sender, RoutedEventArgs e)
        {
            // Removes selected rows one at a time; the new-row placeholder cannot be removed from
            // the collection, so it is only taken out of the selection. row_count is reset before
            // renumbering.
            while (dataGrid.SelectedItems.Count > 0)
            {
                if (dataGrid.SelectedItem == CollectionView.NewItemPlaceholder)
                    dataGrid.SelectedItems.Remove(dataGrid.SelectedItem);
                else
                    myGridCollection.RemoveAt(dataGrid.SelectedIndex);
                tableSaved = false;
            }
            row_count = 1;
            resetDatagridIndexes();
        }


        private void SaveTableBtn_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
        private void ReadTableBtn_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {


        }

        private void SaveTableBtnClick(object sender, RoutedEventArgs e)
        {
            dataGrid.SelectAllCells();
            // Easier for reading data.
            dataGrid.ClipboardCopyMode = DataGridClipboardCopyMode.ExcludeHeader;

            // Get the text 
            ApplicationCommands.Copy.Execute(null, dataGrid);
            dataGrid.UnselectAllCells();

            // Get the text for review
            string result = (string)Clipboard.GetData(DataFormats.CommaSeparatedValue);
            ProgressText.Text = "File successfully saved";
            tableSaved = true;
        }

        private void readTableBtnClick(object sender, RoutedEventArgs e)
        {
            // Same loading as openFileFromDisk, but the title drops the last four characters, the
            // ".txt" extension, and the tabs are not switched. Rows are appended after the current
            // ones.
            Microsoft.Win32.OpenFileDialog open_file_dialog = new Microsoft.Win32.OpenFileDialog();
            open_file_dialog.InitialDirectory = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            open_file_dialog.Multiselect = true;
            open_file_dialog.Filter = "Text files (*.txt)|*.txt";
            open_file_dialog.RestoreDirectory = true;
            if (open_file_dialog.ShowDialog() == true)
            {
                newTableName = getFileName(open_file_dialog.FileName);
                tableNameText.Text = "File name: " + newTableName.Remove(newTableName.Length - 4);

                try
                {
                    string[] stringArray;
                    int boundary = 0;
                    foreach (var line in File.ReadLines(open_file_dialog.FileName))
                    {
                        stringArray = line.Split(new[] { ',' }, StringSplitOptions.None);
                        boundary = stringArray.Length - 2;
                        addNewGridItem(row_count++, stringArray[boundary], stringArray[boundary + 1]);
                    }
                }
                catch (Exception ) { ProgressText.Text = "Invalid file structure"; }
            }
        }


        //Find out what was the modem signal strength.
        private static void analyseModemSignal(string line)
        {
            try
            {
                // Reads the value between the 6-character "+CSQ: " prefix and the comma. For
                // "+CSQ: 17,99" this gives 17, and for "+CSQ: 7,99" it gives 7.
                int str = Convert.ToInt32(line.Substring(6, line.IndexOf(',') - 6));
                // The 0–31 scale becomes a percent: 17 gives 54.84, shown as "55".
                var perc = (float)str / 31 * 100;
                signalStrength = Math.Round(perc, 0, MidpointRounding.AwayFromZero).ToString();
                modemStateChanged = true;
            }
            catch (Exception) { }
        }

        //Handle event key down in password input field and submit password.
        private void passwordInputTextKeyDown(object sender, KeyEventArgs e)
        {
            // Enter submits the password.
            if (e.Key.Equals(Key.Return)) submitPassword();
        }


        //Event on keydown which checks if the pressed key is a number or minus symbol.
        private void deviceNumBoxKeyDown(object sender, KeyEventArgs e)
        {
            // Keys pass when their Key name contains a digit (D0–D9, NumPad0–NumPad9, but also
            // F1–F12), or are minus, plus or Tab; any other key is marked handled.
            var match = Regex.IsMatch(e.Key.ToString(), @"\d");
            if (e.Key.Equals(Key.Tab)) return;
            if (!e.Key.Equals(Key.OemMinus) && !e.Key.Equals(Key.OemPlus) && !match)
            {
                e.Handled = true;
            }
        }


        //Event on keydown which checks if the pressed key is a number or minus symbol.
        private void InsertNumberTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            // Same key filter as deviceNumBoxKeyDown.
            var match = Regex.IsMatch(e.Key.ToString(), @"\d");

            if (e.Key.Equals(Key.Tab)) return;

            if (!e.Key.Equals(Key.OemMinus) && !e.Key.Equals(Key.OemPlus) && !match)
            {
                e.Handled = true;
            }
        }

        //Handle Enter key in userNumber field, adding a new entry into datagrid.
        private void InsertNameTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the name field adds the row, like the Add button.
            if (e.Key.Equals(Key.Return))
            {
                addNewUserEntry();
                InsertNumberTextBox.Focus();
            }
        }


        //Change the color of UI elements according to the state
        private void changeUSBConnectButtonsColor(string state)
        {
            // Three states: waiting greys the labels and hides both crosses, disconnected shows
            // red with the disconnected cross, connected shows green with the connected cross.
            // Disconnected and connected also hide the progress rings; any other value changes
            // nothing.
            if (state == "waiting")
            {
                USBDisconnectedDeviceText.Foreground = (Brush)converter.ConvertFromString("Gray");
                USBDisconnectedDeviceCross.Visibility = Visibility.Hidden;
                USBConnectedDeviceCross.Visibility = Visibility.Hidden;

                USBDisconnectedText.Foreground = (Brush)converter.ConvertFromString("Gray");
                USBDisconnectedCross.Visibility = Visibility.Hidden;
                USBConnectedCross.Visibility = Visibility.Hidden;
            }
            else if (state == "disconnected")
            {
                USBDisconnectedDeviceText.Foreground = (Brush)converter.ConvertFromString("Red");
                USBDisconnectedDeviceCross.Visibility = Visibility.Visible;
                USBConnectedDeviceCross.Visibility = Visibility.Hidden;

                USBDisconnectedText.Foreground = (Brush)converter.ConvertFromString("Red");
                USBDisconnectedCross.Visibility = Visibility.Visible;
                USBConnectedCross.Visibility = Visibility.Hidden;
                usbConnectionProgressRing.Visibility = Visibility.Hidden;
                usbProgressRingText.Visibility = Visibility.Hidden;
                usbUserConnectionProgressRing.Visibility = Visibility.Hidden;
            }
            else if (state == "connected")
            {
                USBDisconnectedDeviceText.Foreground = (Brush)converter.ConvertFromString("#FF00B908");
                USBDisconnectedDeviceCross.Visibility = Visibility.Hidden;
                USBConnectedDeviceCross.Visibility = Visibility.Visible;

                USBDisconnectedText.Foreground = (Brush)converter.ConvertFromString("#FF00B908");
                USBDisconnectedCross.Visibility = Visibility.Hidden;
                USBConnectedCross.Visibility = Visibility.Visible;
                usbConnectionProgressRing.Visibility = Visibility.Hidden;
                usbProgressRingText.Visibility = Visibility.Hidden;
                usbUserConnectionProgressRing.Visibility = Visibility.Hidden;
            }
        }


        //Change the color of UI elements according to state.
        private void changeGSMConnectButtonsColor(string state)
        {
            // Same scheme as changeUSBConnectButtonsColor for the GSM indicators.
            if (state == "waiting")
            {
                GSMDisconnectedDeviceText.Foreground = (Brush)converter.ConvertFromString("Gray");
                GSMDisconnectedDeviceCross.Visibility = Visibility.Hidden;
                GSMConnectedDeviceCross.Visibility = Visibility.Hidden;

                GSMDisconnectedText.Foreground = (Brush)converter.ConvertFromString("Gray");
                GSMDisconnectedCross.Visibility = Visibility.Hidden;
                GSMConnectedCross.Visibility = Visibility.Hidden;
            }
            else if (state == "disconnected")
            {
                GSMDisconnectedDeviceText.Foreground = (Brush)converter.ConvertFromString("Red");
                GSMDisconnectedDeviceCross.Visibility = Visibility.Visible;
                GSMConnectedDeviceCross.Visibility = Visibility.Hidden;

                GSMDisconnectedText.Foreground = (Brush)converter.ConvertFromString("Red");
                GSMDisconnectedCross.Visibility = Visibility.Visible;
                GSMConnectedCross.Visibility = Visibility.Hidden;
                gsmConnectionProgressRing.Visibility = Visibility.Hidden;
                gsmProgressRingText.Visibility = Visibility.Hidden;
                gsmUserConnectionProgressRing.Visibility = Visibility.Hidden;
            }
            else if (state == "connected")
            {
                GSMDisconnectedDeviceText.Foreground = (Brush)converter.ConvertFromString("#FF00B908");
                GSMDisconnectedDeviceCross.Visibility = Visibility.Hidden;
                GSMConnectedDeviceCross.Visibility = Visibility.Visible;

                GSMDisconnectedText.Foreground = (Brush)converter.ConvertFromString("#FF00B908");
                GSMDisconnectedCross.Visibility = Visibility.Hidden;
                GSMConnectedCross.Visibility = Visibility.Visible;
                gsmConnectionProgressRing.Visibility = Visibility.Hidden;
                gsmProgressRingText.Visibility = Visibility.Hidden;
                gsmUserConnectionProgressRing.Visibility = Visibility.Hidden;
            }
        }


        //Connect to the device USB and GSM.
        private void connectDeviceBtn_Click(object sender, RoutedEventArgs e)
        {

            // Starts a connection: both required fields must be filled, which also stores
            // deviceNumber, the config is reloaded, and connectTestUSB runs on a new thread and
            // falls back to GSM.
            connectionResponse.Clear();
            // checkRequiredFields returns true when something is missing.
            if (checkRequiredFields()) return;
            loadConfigFile();
            Mouse.OverrideCursor = Cursors.Wait;
            closeConn = false;
            usbConnectionProgressRing.Visibility = Visibility.Visible;
            usbProgressRingText.Visibility = Visibility.Visible;
            usbUserConnectionProgressRing.Visibility = Visibility.Visible;
            changeUSBConnectButtonsColor("waiting");
            changeGSMConnectButtonsColor("waiting");
            new Thread(connectTestUSB).Start();
        }

        //Button event. Ask the device about current users.
        private void askBtn_Click(object sender, RoutedEventArgs e)
        {
            // Starts a user read. The chain is askUsersCount, then analyseUsersCountResponse on
            // the reply, which sets the progress maximum and starts askDevice; when progress
            // completes, usersProgress_Tick rebuilds the table from responseContainer.
            Mouse.OverrideCursor = Cursors.Wait;
            memorySlot = 1;
            userCancel = false;
            usersString = "Read";
            // Emptied so that only this read's replies end up in the table.
            responseContainer = "";
            readSendText.Foreground = (Brush)converter.ConvertFromString("Black");
            wrongResponseString = "";
            responseReceived = true;
            progressStatus = 0;
            // A placeholder maximum above progressStatus keeps the timer running until the real
            // count arrives.
            maxProgressStatus = 1;
            Application.Current.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (Action)delegate
            {
                mainProgresssBar.Value = 0;
            });
            reading_in_progress = true;
            progressTimer.Start();

            if (usbConnected == 1)
            {
                S_port = usbSerialPort;
                currentPortName = usbPortName;
            }
            else if (gsmLinked == 1)
            {
                currentPortName = gsmPortName;
                S_port = gsmSerialPort;
            }
            else return;
            SendToControllerButton.IsEnabled = false;
            askBtn2.IsEnabled = false;
            readSendText.Text = "Reading users from device";
            cancelUsersBtn.Content = "Cancel read";
            cancelUsersBtn.Visibility = Visibility.Visible;
            mainProgresssBar.Visibility = Visibility.Visible;
            myGridCollection.Clear();
            askUsersCount();
        }

        /**
            analyse the device's response to users count request.
        **/
        //Analyse the response for maximum users count.
        private static void analyseUsersCountResponse(string line)
        {
            // Runs on the listener thread. If "Users:" is absent, IndexOf gives -1 and the digit
            // search starts at index 5 of the line.
            int indeks = line.IndexOf("Users:");
            // Takes the run of digits right after "Users:", whatever its length and whatever
            // follows it. For example, "Users:5;Max:256" gives 5.
            string substring = Regex.Match(line.Substring(indeks + 6), @"^\s*\d+").Value;
            int number = 0;

            if (Int32.TryParse(substring, out number))
                maxProgressStatus = number;
            else
                maxProgressStatus = maxMemorySlots;

            // A failed parse leaves maxProgressStatus at maxMemorySlots, so the read starts and runs
            // until the device answers "empty".
            if(maxProgressStatus == 0)//Stop right away, if count is 0
            {
                // Runs on the listener's thread, so the cursor goes through the dispatcher.
                // progressStatus is 0 here, so the next progress tick finishes with an empty
                // table.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (Action)delegate
                {
                    Mouse.OverrideCursor = Cursors.Hand;
                });
            }
            else new Thread(askDevice).Start();
        }

        //Ask the device for the users count.
        private void askUsersCount()
        {
            // Sends MK+STUSER through sendCommandCOM in the userscount state; the GSM port is
            // chosen when the GSM link is up, otherwise the USB port.
            closeConn = true;
            //Build the packet to send.
            COM_command = "MK+STUSER\r\n";
            listenState = "userscount";
            if (gsmLinked == 1) currentPortName = gsmPortName;
            else if (usbConnected == 1) currentPortName = usbPortName;
            else return;
            new Thread(sendCommandCOM).Start();
        }


        //Adding new user into the datagrid on reading from the device.
        private void addDataGridLine(string line, bool removeEnd)
        {
            // Parses a "slot,number,name" reply into a row; removeEnd first drops the last four
            // characters of a device reply. The first comma becomes ':' so the next comma marks
            // the end of the number: "MK+USER:3,12,A\r" gives number "12" and name "A" after
            // TrimEnd. The slot is not used; the row gets row_count.
            if (removeEnd) line = line.Remove(line.Length - 4);
            int num_start = line.IndexOf(',') + 1;
            int num_end;
            string number, name;

            Regex regex = new Regex(Regex.Escape(","));
            line = regex.Replace(line, ":", 1);
            num_end = line.IndexOf(',');
            number = line.Substring(num_start, num_end - num_start);
            name = line.Substring(num_end + 1);
            response.Insert(0, "number: " + number + "; name: " + name);
            addNewGridItem(row_count++, number, name.TrimEnd());
        }


        //Fill datagrid with received users in local array.
        private void fillGridWithUsers()
        {

            // Splits responseContainer at every '\r' or '\n' and keeps pieces with a comma whose
            // trimmed length exceeds 11 characters. Text after the last line break is not parsed.
            myGridCollection.Clear();
            row_count = 1;
            string line = "";
            foreach (char ch in responseContainer)
            {
                line += ch;
                if (ch == '\n' || ch == '\r')
                {
                    if (line.Contains(",") && line.Trim().Length > 11)
                        addDataGridLine(line, true);
                    line = "";
                }
            }
        }


        //Print user numbers from the device into datagrid
        private void printBtn_Click(object sender, RoutedEventArgs e)
        {
            response.Clear();
            fillGridWithUsers();
        }

        //Send the table users to the device over GSM.
        private void testSendBtn_Click(object sender, RoutedEventArgs e)
        {
            // Sends the table through GSMSend directly, without the user mode step or the
            // deviceActive check; dataGridCount keeps its previous value.
            dataGrid.SelectAllCells();
            dataGrid.ClipboardCopyMode = DataGridClipboardCopyMode.ExcludeHeader;
            ApplicationCommands.Copy.Execute(null, dataGrid);
            dataGrid.UnselectAllCells();

            // Get the text for review
            string result = (string)Clipboard.GetData(DataFormats.CommaSeparatedValue);
            try { arrayData = result.Split(new[] { '\n' }); }
            catch (NullReferenceException ) { response.Insert(0, "No data to send\n"); return; }

            maxProgressStatus = arrayData.Length - 1;
            progressStatus = 0;
            progressTimer.Start();
            new Thread(GSMSend).Start();
        }


        //Open settings tab.
        private void Settings_Button_Click(object sender, RoutedEventArgs e)
        {
            SettingsTab.Visibility = Visibility.Visible;
            SettingsTab.Focus();
        }


        //Calculate checksum with the algorithm provided in the manual.
        private static string calculateChecksum(string input_string)
        {
            // Substring(8) skips the eight characters of "MK+USER=", so only the row text is
            // summed.
            string sub = input_string.Substring(8);
            byte num = 0;

            foreach (byte element in System.Text.Encoding.GetEncoding(1252).GetBytes(sub))
            {
                // Sums the code page 1252 bytes that the port sends, so a character outside that
                // page counts as the '?' that goes out. The sum is kept in a byte, so it wraps
                // modulo 256. For "1,12": 49 + 44 + 49 + 50 = 192, which is 0xC0, so the result is
                // "C0".
                num += element;
            }
            // Two uppercase hex digits, zero-padded: a sum of 45 gives "2D".
            return num.ToString("X2");
        }

        //Gets the logs count from response string.
        private static int analyseLogsCount(string inputString)
        {
            // Skips "Items" and the character after it, then reads four characters and parses the
            // first digit run in them: ":Items:12;..." gives "12;." and 12. A count of five or
            // more digits is cut to four, fewer than four characters left throws, and no digits
            // give 0.
            int indeks = inputString.IndexOf("Items") + 6;
            string substring = inputString.Substring(indeks, 4);
            int number = 0;
            string parsedValue = Regex.Match(substring, @"\d+").Value;
            Int32.TryParse(parsedValue, out number);

            return number;
        }


        // Analyse what has been read in from CSV file and display error if the CSV file is wrong format
        private Boolean analyzeFileRead(string line)
        {
            // Parses one line of a device file as written by saveControllerBtn_Click. Empty lines
            // are skipped and a line containing "Users" and "list" switches to the table section.
            // Before it, tab-separated device_number, device_name and additional lines fill the
            // device fields; after it, each line is a CSV row whose last two fields are number and
            // name.
            if (line.Length == 0)
                return true;

            //Find out the current topic
            else if (line.Contains("Users") && line.Contains("list"))
            {
                lineType = "users_list";
                return true;
            }



            if (lineType == "device_information")
            {
                if (line.Contains("device_number"))
                {
                    var divide = line.Split('\t');
                    // false only for a key line without a tab; readDataFile does not use the
                    // result.
                    if (divide.Length < 2) return false;
                    else deviceNumBox.Text = divide[1];
                }
                else if (line.Contains("device_name"))
                {
                    var divide = line.Split('\t');
                    if (divide.Length < 2) return false;
                    else deviceNameBox.Text = divide[1];
                }
                else if (line.Contains("additional"))
                {
                    var divide = line.Split('\t');
                    if (divide.Length < 2) return false;
                    else commentsBox.Text = divide[1];
                }
            }

            if (lineType == "users_list")
            {
                try
                {
                    string[] stringArray;
                    int boundary = 0;
                    stringArray = line.Split(new[] { ',' }, StringSplitOptions.None);
                    boundary = stringArray.Length - 2;
                    addNewGridItem(row_count++, stringArray[boundary], stringArray[boundary + 1]);
                }
                catch (Exception ) { response.Insert(0, "Invalid file structure\n"); }
            }
            response.Insert(0, line + "\n");
            return true;
        }


        //Check if folder exists, else create it.
        private void checkDirExist(string dir, string folder)
        {
            // Builds dir + "/" + folder and creates it when missing.
            string folder_path = dir + "/" + folder;
            if (Directory.Exists(folder_path))
                return;

            Directory.CreateDirectory(folder_path);
        }


        private void convertSessionTimer()
        {
            // mm:ss shows minutes within the hour, so 3,661 s appears as "01:01". A suffix already
            // present is cut off by its 8 characters, " (mm:ss)", before the new one is added:
            // "Device connected (00:41)" becomes "Device connected (00:42)".
            var time = TimeSpan.FromSeconds(sessionTimerCounter);
            var stringTime = time.ToString(@"mm\:ss");
            string current_text = topBarConnectionText.Text;
            if (current_text[current_text.Length - 1] == ')')
            {
                topBarConnectionText.Text = current_text.Remove(current_text.Length - 8) + " (" + stringTime + ")";
            }
            else
            {
                topBarConnectionText.Text += " (" + stringTime + ")";
            }
        }

        //Read the device configuration data from file.
        private void readDataFile()
        {
            // Opens a device file from the device folder and, after clearing the table, loads its
            // fields and users through analyzeFileRead. The title drops four characters for the
            // ".txt" extension. Afterwards the device and table tabs are shown and the table
            // counts as saved.
            string dir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            checkDirExist(dir, device_folder);
            response.Clear();
            response.Append(dir + "\n");
            response.Insert(0, dir + device_folder + "\n");
            Microsoft.Win32.OpenFileDialog open_file_dialog = new Microsoft.Win32.OpenFileDialog();
            open_file_dialog.InitialDirectory = dir + "\\" + device_folder;
            open_file_dialog.Multiselect = true;
            open_file_dialog.Filter = "Text files (*.txt)|*.txt";
            open_file_dialog.RestoreDirectory = true;

            if (open_file_dialog.ShowDialog() == true)
            {
                newTableName = getFileName(open_file_dialog.FileName);
                tableNameText.Text = "File name: " + newTableName.Remove(newTableName.Length - 4);
                try
                {
                    response.Clear();
                    lineType = "device_information";
                    myGridCollection.Clear();
                    row_count = 1;
                    foreach (var line in File.ReadLines(open_file_dialog.FileName))
                        analyzeFileRead(line);
                }
                catch (Exception ) { ProgressText.Text = "Invalid file structure"; }
            }
            connectionResponse.Clear();
            DeviceTab.Visibility = Visibility.Visible;
            TableTab.Visibility = Visibility.Visible;
            setFieldBorders();
            if (FileTab.IsFocused) DeviceTab.Focus();
            tableSaved = true;
        }


        //Read the device info from the configuration file on the device.
        private void readControllerBtn_Click(object sender, RoutedEventArgs e)
        {
            readDataFile();
        }


        //Reset the borders of the required configuration fields
        private void setFieldBorders()
        {
            deviceNumBox.BorderBrush = (Brush)converter.ConvertFromString("#FFCCCCCC");
            deviceNameBox.BorderBrush = (Brush)converter.ConvertFromString("#FFCCCCCC");
        }


        //Check that required configuration fields are filled
        private bool checkRequiredFields()
        {
            // Returns true when a required field is missing; both fields are checked so both can
            // be marked red. On success it also sets deviceNumber and the file name
            // "Device_<number>_<name>".
            bool result = false;
            setFieldBorders();
            if (deviceNumBox.Text.Length == 0)
            {
                result = true;
                connectionResponse.Insert(0, "Missing device number\n");
                deviceNumBox.BorderBrush = (Brush)converter.ConvertFromString("Red");
            }
            if (deviceNameBox.Text.Length == 0)
            {
                result = true;
                connectionResponse.Insert(0, "Missing device name\n");
                deviceNameBox.BorderBrush = (Brush)converter.ConvertFromString("Red");
            }
            if (!result)
            {
                string Main_file_name = "Device_" + deviceNumBox.Text + "_" + deviceNameBox.Text;
                newTableName = Main_file_name;
                deviceNumber = deviceNumBox.Text;
                tableNameText.Text = "File name: " + newTableName;
            }
            return result;
        }

        ///
        //user list
        ///
        private string getDataGridContents()
        {
            // Returns the table as CSV text by way of the clipboard.
            dataGrid.SelectAllCells();
            dataGrid.ClipboardCopyMode = DataGridClipboardCopyMode.ExcludeHeader;
            ApplicationCommands.Copy.Execute(null, dataGrid);
            dataGrid.UnselectAllCells();
            // Get datagrid contents
            string userDataItems = (string)Clipboard.GetData(DataFormats.CommaSeparatedValue);
            return userDataItems;
        }

        private void saveControllerBtn_Click(object sender, RoutedEventArgs e)
        {
            // Writes the file that readDataFile reads: a device section of tab-separated keys,
            // then a heading containing "Users" and "list", then the table's CSV. The name is
            // Device_<number>_<name>.txt in the device folder; an existing file with that name is
            // replaced.
            if (checkRequiredFields())
            {
                DeviceTab.Focus();
                return;
            }
            string dir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            checkDirExist(dir, device_folder);
            string Main_file_name = "Device_" + deviceNumBox.Text + "_" + deviceNameBox.Text;
            string ControllerFilepath = dir + "/" + device_folder + "/" + Main_file_name + ".txt";
            string userDataItems = getDataGridContents();
            newTableName = Main_file_name;
            tableNameText.Text = "File name: " + newTableName;


            string deviceInfo = "### Device information ###\r\n";
            deviceInfo += "device_number\t" + deviceNumBox.Text
                + "\r\ndevice_name\t" + deviceNameBox.Text
                + "\r\nadditional\t" + commentsBox.Text + "\r\n";
            deviceInfo += "\r\n### Users list ###\r\n";
            deviceInfo += userDataItems;

            // Create a file for user input
            try
            {
                System.IO.File.WriteAllText(ControllerFilepath, deviceInfo, System.Text.Encoding.UTF8);
                connectionResponse.Clear();
                connectionResponse.Append("File saved successfully\n");
                tableSaved = true;
            }
            catch (Exception)
            {
                response.Insert(0, "Error writing file\n");
                connectionResponse.Clear();
                connectionResponse.Append("Error writing file\n");
            }

        }

        //Unicode to Ascii - hexadecimal octets.
        public static string converToHexa(string input)
        {
            // Bytes in the system's default encoding as hex pairs separated by spaces: "AB" gives
            // "41 42".
            byte[] bytes = Encoding.Default.GetBytes(input);
            string hexString = BitConverter.ToString(bytes);
            hexString = hexString.Replace("-", " ");
            return hexString;
        }


        //Close the device connection.
        private void closeConnBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only stops the running worker loops; the GSM call is not hung up here.
            pingConnectionTimer.Stop();
            closeConn = true;
        }

        //Activate device button event.
        private void activateDeviceBtn_Click(object sender, RoutedEventArgs e)
        {
            // Opens the shared dialog with the password field; submitPassword sends what is typed.
            connectionResponse.Clear();
            passwordInputText.Visibility = Visibility.Visible;
            submitPasswordBtn.Visibility = Visibility.Visible;
            cancelPasswordBtn.Visibility = Visibility.Visible;
            confirmText.Text = "Enter Device password:";
            dialogOverlay.Visibility = Visibility.Visible;
            clearTableConfirmDialog.Visibility = Visibility.Visible;
            passwordInputText.Focus();
        }


        //Analyse the device status response.
        private static void analyseDeviceStatus(string line)
        {
            // The UI reads indexes 0..7 unconditionally, so the reply must contain at least 8
            // fields. Index 8 is shown only when present.
            deviceStatusArray = line.Split(new[] { ';' });
            // Field 0 loses its first 12 characters.
            deviceStatusArray[0] = deviceStatusArray[0].Substring(12);

            // Field 4 without its first four characters is a value on the 0–31 scale; 17 gets "
            // (55%)" appended. A non-number throws before deviceStatusReady is set, so the panels
            // keep their old values.
            int str = Convert.ToInt32(deviceStatusArray[4].Substring(4));
            var perc = (float)str / 31 * 100;

            
            deviceStatusArray[4] += " (" + Math.Round(perc, 0, MidpointRounding.AwayFromZero).ToString() + "%)";
            deviceStatusReady = true;
        }

        //Analyse the device settings response.
        private static void analyseDeviceSettings(string line)
        {
            // Spaces are removed before splitting on ';'. Field 0 then loses 16 characters in two
            // steps, fields 1 to 6 lose three each and field 7 loses six; the reply needs at least
            // eight fields.
            deviceSettingsArray = line.Replace(" ", "").Split(new[] { ';' });
            deviceSettingsArray[0] = deviceSettingsArray[0].Substring(14);
            deviceSettingsArray[0] = deviceSettingsArray[0].Substring(2);
            deviceSettingsArray[1] = deviceSettingsArray[1].Substring(3);
            deviceSettingsArray[2] = deviceSettingsArray[2].Substring(3);
            deviceSettingsArray[3] = deviceSettingsArray[3].Substring(3);
            deviceSettingsArray[4] = deviceSettingsArray[4].Substring(3);
            deviceSettingsArray[5] = deviceSettingsArray[5].Substring(3);
            deviceSettingsArray[6] = deviceSettingsArray[6].Substring(3);
            deviceSettingsArray[7] = deviceSettingsArray[7].Substring(6);
            deviceSettingsReady = true;
        }


        //Build the request and cancel the current connection.
        private void disconnectDevice()
        {
            // Over GSM it sends MK+ATH through sendCommandCOM and waits for the listener's CARRIER
            // line; with only USB the connection is marked closed locally; with neither it only
            // resets the cursor.
            closeConn = true;
            //Build the packet to send.
            COM_command = "MK+ATH\r\n";
            listenState = "ATH";
            if (gsmLinked == 1)
            {
                currentPortName = gsmPortName;
            }
            else if (usbConnected == 1) {
                //If USB only, can close manually:
                connectionResponse.Insert(0, "Connection closed\n");
                usbConnected = -1;
                gsmLinked = -1;
                connectionStateChanged = true;
                Mouse.OverrideCursor = null;
                return;
            }
            else
            {
                Mouse.OverrideCursor = null;
                return;
            }
            gsmConnectionProgressRing.Visibility = Visibility.Visible;
            gsmUserConnectionProgressRing.Visibility = Visibility.Visible;
            Mouse.OverrideCursor = Cursors.Wait;
            new Thread(sendCommandCOM).Start();
        }

        //Read the Device status.
        private void readDeviceInfoBtn_Click(object sender, RoutedEventArgs e)
        {
            // Status read; the results reach the panels through deviceStatusReady.
            Mouse.OverrideCursor = Cursors.Wait;
            settingsResponseText.Foreground = (Brush)converter.ConvertFromString("Black");
            settingsResponse.Clear();
            settingsResponse.Append("Reading device status\n");
            getDeviceStatus();
        }

        //Request factory settings from device.
        private void resetFactoryBtn_Click(object sender, RoutedEventArgs e)
        {
            // Sends MK+CMND=90 in the factorysettings state. On completion sendCommandCOM asks for
            // a status read, and forceSettingsUpdate makes that read chain a settings read so the
            // fields show the reset values.
            if (!deviceActive)
            {
                settingsResponse.Clear();
                settingsResponseText.Foreground = (Brush)converter.ConvertFromString("Red");
                settingsResponse.Append("Device not active");
                return;
            }
            settingsResponseText.Foreground = (Brush)converter.ConvertFromString("Black");
            closeConn = true;
            forceSettingsUpdate = true;
            Mouse.OverrideCursor = Cursors.Wait;
            //Build the packet to send.
            COM_command = "MK+CMND=90";
            listenState = "factorysettings";
            if (gsmLinked == 1)
                currentPortName = gsmPortName;
            else if (usbConnected == 1)
                currentPortName = usbPortName;
            else
                return;
            new Thread(sendCommandCOM).Start();
        }

        //Read the settings from device.
        private void readDeviceSettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            settingsResponseText.Foreground = (Brush)converter.ConvertFromString("Black");
            settingsResponse.Clear();
            settingsResponse.Append("Reading device settings\n");
            getDeviceSettings();
        }

        //Disconnect the device button event.
        private void disconnectDeviceBtn_Click(object sender, RoutedEventArgs e)
        {
            // The ping runs on the UI thread here, so the window waits up to about 5.5 s for it.
            // If it shows the GSM link down, the closed state is reported before disconnectDevice
            // runs.
            Mouse.OverrideCursor = Cursors.Wait;
            connectionResponse.Clear();
            connectionResponse.Append("Closing connection\n");
            pingConnectionTimer.Stop();
            sendConnectionPing();
            if (gsmLinked != 1)
            {
                pingConnectionTimer.Stop();
                connectionStateChanged = true;
                connectionResponse.Insert(0, "Connection closed\n");
            }
            disconnectDevice();
        }


        //Button OK in password confirmation.
        private void submitPassword()
        {
            // The password goes into COM_command through sendActivate and the field is cleared.
            sendActivate(passwordInputText.Text);
            passwordInputText.Text = "";
            dialogOverlay.Visibility = Visibility.Hidden;
            clearTableConfirmDialog.Visibility = Visibility.Hidden;
            passwordInputText.Visibility = Visibility.Hidden;
            submitPasswordBtn.Visibility = Visibility.Hidden;
            cancelPasswordBtn.Visibility = Visibility.Hidden;
            confirmText.Text = "";
        }

        //Button OK in password confirmation.
        private void submitPasswordBtn_Click(object sender, RoutedEventArgs e)
        {
            submitPassword();
        }


        //Button cancel in password confirmation.
        private void cancelPasswordBtn_Click(object sender, RoutedEventArgs e)
        {
            passwordInputText.Text = "";
            dialogOverlay.Visibility = Visibility.Hidden;
            clearTableConfirmDialog.Visibility = Visibility.Hidden;
            passwordInputText.Visibility = Visibility.Hidden;
            submitPasswordBtn.Visibility = Visibility.Hidden;
            cancelPasswordBtn.Visibility = Visibility.Hidden;
            confirmText.Text = "";
        }


        //Close Settings tab button.
        private void closeSettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            switchTabSettings();
            SettingsTab.Visibility = Visibility.Hidden;
        }


        //Close Logs tab button.
        private void closeLogTabBtn_Click(object sender, RoutedEventArgs e)
        {
            switchTabLog();
            logsTab.Visibility = Visibility.Hidden;
        }


        //Change Tab focus
        private void switchTabSettings()
        {
            // Moves focus to another visible tab before this one is hidden, in a fixed order that
            // falls back to the table tab; the other switchTab methods do the same with their own
            // order.
            if (logsTab.IsVisible)
                logsTab.Focus();
            else if (debugTab.IsVisible)
                debugTab.Focus();
            else if (HelpTab.IsVisible)
                HelpTab.Focus();
            else TableTab.Focus();
        }

        //Change Tab focus
        private void switchTabLog()
        {
            if (debugTab.IsVisible)
                debugTab.Focus();
            else if (HelpTab.IsVisible)
                HelpTab.Focus();
            else if (SettingsTab.IsVisible)
                SettingsTab.Focus();
            else TableTab.Focus();
        }

        //Change Tab focus
        private void switchTabDebug()
        {
            if (HelpTab.IsVisible)
                HelpTab.Focus();
            else if (logsTab.IsVisible)
                logsTab.Focus();
            else if (SettingsTab.IsVisible)
                SettingsTab.Focus();
            else TableTab.Focus();
        }

        //Change Tab focus
        private void switchTabHelp()
        {
            if (debugTab.IsVisible)
                debugTab.Focus();
            else if (logsTab.IsVisible)
                logsTab.Focus();
            else if (SettingsTab.IsVisible)
                SettingsTab.Focus();
            else TableTab.Focus();
        }


        //Close Debug tab button.
        private void closeDebugBtn_Click(object sender, RoutedEventArgs e)
        {
            switchTabDebug();
            debugTab.Visibility = Visibility.Hidden;
        }


        //Method to activate the device to listen to settings changes. doing Proper reactivation.
        private void sendActivate(string pass)
        {
            // Sends "MK+PASSW=" plus the password; on a reply sendCommandCOM raises
            // checkDeviceStatus, so the security state is read again.
            closeConn = true;
            //Build the packet to send.
            COM_command = "MK+PASSW=" + pass + "\r\n";
            listenState = "activate";
            if (gsmLinked == 1)
                currentPortName = gsmPortName;
            else if (usbConnected == 1)
                currentPortName = usbPortName;
            else
                return;
            new Thread(sendCommandCOM).Start();
        }


        //Delete all logs from device.
        private void deleteLogsbtn_Click(object sender, RoutedEventArgs e)
        {
            // Sends MK+LOGRESET; logResponseVal 2 makes the completion read "Completed clearing
            // logs".
            closeConn = true;
            logResponseBit = false;
            logResponseVal = 2;
            logProgressText.Text = "Clearing logs";

            //Build the packet to send.
            COM_command = "MK+LOGRESET\r\n";
            listenState = "logreset";
            if (gsmLinked == 1)
                currentPortName = gsmPortName;
            else if (usbConnected == 1)
                currentPortName = usbPortName;
            else
                return;
            new Thread(sendCommandCOM).Start();
        }


        //Button click to cancel the user task (send and read).
        private void cancelUsersBtn_Click(object sender, RoutedEventArgs e)
        {
            // closeConn ends the read or send loop, and userCancel makes the next progress tick
            // end with "Cancelled".
            closeConn = true;
            userCancel = true;
            progressStatus = maxProgressStatus;
            ProgressText.Text = "";
            readSendText.Text = "";
            cancelUsersBtn.Content = "";
            cancelUsersBtn.Visibility = Visibility.Hidden;
            mainProgresssBar.Visibility = Visibility.Hidden;
        }


        //Reads the setting's fields and stores them into backend arrays for further operations.
        private void getSettingsFields()
        {
            // Every value starts as "0" so an empty box sends 0. The owner number is "0" when
            // empty or containing "All". User mode is "1" unless the first radio is checked, and
            // the radio groups map to 0, 1, 2 and, for the button group, 3. The array follows the
            // row order of COM_commands.
            relaybutton = "0";
            relaysms = "0";
            atadelay = "0";
            autoreset = "0";
            autostatus = "0";
            relaypulse = "0";
            usermode = "0";
            ownernumber = "0";

            if (ownerNumBox.Text == "" || ownerNumBox.Text.Contains("All")) ownernumber = "0";
            else ownernumber = ownerNumBox.Text;

            if (relaypulseText.Text != "") relaypulse = relaypulseText.Text;
            if (usermodeRadio1.IsChecked   == false) usermode = "1";
            if (autostatusText.Text != "") autostatus = autostatusText.Text;
            if (autoresetText.Text != "") autoreset = autoresetText.Text;
            if (atadelayText.Text != "") atadelay = atadelayText.Text;
            if (relaysmsRadio1.IsChecked == true) relaysms = "0";
            else if (relaysmsRadio2.IsChecked == true) relaysms = "1";
            else relaysms = "2";
            if (relaybuttonRadio1.IsChecked == true) relaybutton = "0";
            else if (relaybuttonRadio2.IsChecked == true) relaybutton = "1";
            else if (relaybuttonRadio3.IsChecked == true) relaybutton = "2";
            else relaybutton = "3";

            settingsVals[0] = ownernumber;
            settingsVals[1] = usermode;
            settingsVals[2] = relaypulse;
            settingsVals[3] = autoreset;
            settingsVals[4] = autostatus;
            settingsVals[5] = atadelay;
            settingsVals[6] = relaysms;
            settingsVals[7] = relaybutton;
        }


        //Call for device status.
        private static void getDeviceStatus()
        {
            // Static so the tick and the handlers can both call it. deviceConnectionReady is
            // cleared first so the buttons are enabled only after this read completes.
            deviceConnectionReady = false;
            closeConn = true;
            //Build the packet to send.
            COM_command = "MK+CMND=3";
            listenState = "devicestatus";
            if (gsmLinked == 1)
                currentPortName = gsmPortName;
            else if (usbConnected == 1)
                currentPortName = usbPortName;
            else
                return;
            new Thread(sendCommandCOM).Start();
        }

        //Call for device settings.
        private static void getDeviceSettings()
        {
            // Sends MK+CMND=9; the reply fills deviceSettingsArray and checkButton_Tick copies it
            // into the settings controls.
            closeConn = true;
            Mouse.OverrideCursor = Cursors.Wait;
            COM_command = "MK+CMND=9";
            listenState = "readsettings";
            if (gsmLinked == 1)
                currentPortName = gsmPortName;
            else if (usbConnected == 1)
                currentPortName = usbPortName;
            else
                return;
            new Thread(sendCommandCOM).Start();
        }


        //Save new settings with specific COM commands for every field.
        private void saveNewSettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            // Sends all eight settings commands in the setup state from the current field values.
            // forceSettingsUpdate makes the follow-up status read chain a settings read.
            if (!deviceActive)
            {
                settingsResponse.Clear();
                settingsResponseText.Foreground = (Brush)converter.ConvertFromString("Red");
                settingsResponse.Append("Device not active");
                return;
            }
            settingsResponseText.Foreground = (Brush)converter.ConvertFromString("Black");
            Mouse.OverrideCursor = Cursors.Wait;
            getSettingsFields();
            response.Clear();
            settingsResponse.Clear();
            settingsResponse.Append("Applying settings\n");

            //Build the packet to send.
            listenState = "setup";
            closeConn = true;
            forceSettingsUpdate = true;
            if (gsmLinked == 1)
                currentPortName = gsmPortName;
            else if (usbConnected == 1)
                currentPortName = usbPortName;
            new Thread(sendCommandCOM).Start();
        }

        //Ask the device how many log rows are available
        private void askLogsCount()
        {
            // First step of reading logs: MK+STLOG in the logscount state. The listener takes the
            // count, sendCommandCOM raises logsCountRead, and checkButton_Tick calls
            // askLogsFromDevice, whose rows collect in logResponse until LOGLIST:OK.
            logsCountRead = false;
            logsCountNum = 0;
            logsCountMaxNum = 0;
            Mouse.OverrideCursor = Cursors.Wait;
            pingConnectionTimer.Stop();
            closeConn = true;
            logResponseBit = false;
            logResponseVal = 1;
            logProgressText.Text = "Reading logs count";
            logResponse.Clear();
            //Build the packet to send.
            COM_command = "MK+STLOG\r\n";
            listenState = "logscount";
            if (gsmLinked == 1)
                currentPortName = gsmPortName;
            else if (usbConnected == 1)
                currentPortName = usbPortName;
            else
                return;

            new Thread(sendCommandCOM).Start();
        }

        //Ask the device for logs.
        private void askLogsFromDevice()
        {
            // Second step of reading logs: MK+LOGLIST in the loglist state; logResponse is emptied
            // so it holds only this list.
            Mouse.OverrideCursor = Cursors.Wait;
            pingConnectionTimer.Stop();
            closeConn = true;
            logResponseBit = false;
            logResponseVal = 1;
            readingLogs = true;
            logResponse.Clear();

            //Build the packet to send.
            COM_command = "MK+LOGLIST\r\n";
            listenState = "loglist";
            if (gsmLinked == 1)
                currentPortName = gsmPortName;
            else if (usbConnected == 1)
                currentPortName = usbPortName;
            else
                return;

            new Thread(sendCommandCOM).Start();
        }


        //Button event to ask for logs
        private void askLogsBtn_Click(object sender, RoutedEventArgs e)
        {
            askLogsCount();
        }


        /**
            Load program specific configuration data from file.
        **/
        private void loadConfigFile()
        {
            // The first line is the modem port; USB is enabled when the second line contains "1",
            // as in "USB\t1". An empty file throws on the first index and the catch keeps the
            // current values.
            if (!File.Exists(configfile)) return;
            try
            {
                string[] configStrArray = File.ReadAllLines(configfile);
                gsmPortName = configStrArray[0].Trim();
                if (configStrArray.Length > 1)
                    usbEnabled = configStrArray[1].Trim().Contains("1");
            }
            catch (Exception) { }

            
        }


        //Save the program specific configuration data back to file.
        private static void saveConfigFile()
        {
            // Writes the format loadConfigFile reads. Static because connectTest calls it from a
            // worker thread.
            string configString = gsmPortName;
            if (usbEnabled) configString += "\r\nUSB\t1";
            else configString += "\r\nUSB\t0";
            try
            {
                System.IO.File.WriteAllText(configfile, configString, System.Text.Encoding.UTF8);
            }
            catch (Exception)
            {
                response.Insert(0, "Error writing file\n");
            }
        }


        //Save the logs button event
        private void saveLogsBtn_Click(object sender, RoutedEventArgs e)
        {
            // Writes the device fields, a timestamp and logResponse to
            // Log_<number>_<ddMMyy_HHmm>.txt in the logs folder; two saves in the same minute use
            // the same name, and WriteAllText replaces the earlier file.
            string dir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            checkDirExist(dir, logs_folder);
            string logtime = DateTime.Now.ToString("ddMMyy_HHmm");
            string preciseLogtime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
            string Main_file_name = "Log_" + deviceNumBox.Text + "_" + logtime;
            string LogFilepath = dir + "/" + logs_folder + "/" + Main_file_name + ".txt";
            
            string deviceInfo = "### Device information ###\r\n";
            deviceInfo += "device_number\t" + deviceNumBox.Text
                + "\r\ndevice_name\t" + deviceNameBox.Text
                + "\r\nadditional\t" + commentsBox.Text + "\r\n";
            deviceInfo += "log_time\t" + preciseLogtime + "\r\n";
            deviceInfo += "\r\n### Logs ###\r\n";
            // Each '\r' in the stored rows becomes "\r\n" so the rows end up on separate lines.
            deviceInfo += logResponse.ToString().Replace("\r", "\r\n");

            // Create a file for user input
            try
            {
                System.IO.File.WriteAllText(LogFilepath, deviceInfo, System.Text.Encoding.UTF8);
                logProgressText.Text = "Saved logs to file:\n" + Main_file_name + ".txt";
            }
            catch (Exception)
            {
                response.Insert(0, "Error writing file\n");
                logProgressText.Text = "Error writing file\n";
            }
        }


        //Home page event.
        private void homePage_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The address is handed to Process.Start; only ArgumentException is caught.
                System.Diagnostics.Process.Start("www.device-vendor.example");
            }
            catch (ArgumentException) { }
        }


        //Hover help text.
        private void homePage_HoverOn(object sender, EventArgs e)
        {
            textBlock32.Foreground = (Brush)converter.ConvertFromString("Blue");
        }


        //Hover help text.
        private void homePage_HoverOff(object sender, EventArgs e)
        {
            textBlock32.Foreground = (Brush)converter.ConvertFromString("Black");
        }


        //Event to start editing the datagrid.
        private void DataGrid_GotFocus(object sender, RoutedEventArgs e)
        {
            // Lets start editing...
            if (e.OriginalSource.GetType() == typeof(DataGridCell))
            {
                // Starts the Edit on the row;
                DataGrid grd = (DataGrid)sender;
                // Starting the edit on focus lets a single click edit a cell.
                grd.BeginEdit(e);
            }
        }


        //Reset device button "OK" event.
        private void resetOKBtn_Click(object sender, RoutedEventArgs e)
        {
            confirmText.Text = "";
            resetOKBtn.Visibility = Visibility.Hidden;
            resetCancelBtn.Visibility = Visibility.Hidden;
            dialogOverlay.Visibility = Visibility.Hidden;
            clearTableConfirmDialog.Visibility = Visibility.Hidden;
            // The dialog is hidden before the restart command starts.
            sendReset();
        }


        //Reset device button "Cancel" event.
        private void resetCancelBtn_Click(object sender, RoutedEventArgs e)
        {
            confirmText.Text = "";
            resetOKBtn.Visibility = Visibility.Hidden;
            resetCancelBtn.Visibility = Visibility.Hidden;
            dialogOverlay.Visibility = Visibility.Hidden;
            clearTableConfirmDialog.Visibility = Visibility.Hidden;

        }

        //Method to send command to the device to restart the controller.
        private void sendReset()
        {
            // Sends MK+RESET in the restartcontroller state. The ping is stopped because the
            // device drops the line on restart; the listener then clears both connection states on
            // NO CARRIER.
            pingConnectionTimer.Stop();
            closeConn = true;
            //Build the packet to send.
            COM_command = "MK+RESET\r\n";
            listenState = "restartcontroller";
            if (gsmLinked == 1)
                currentPortName = gsmPortName;
            else if (usbConnected == 1)
                currentPortName = usbPortName;
            else
                return;
            new Thread(sendCommandCOM).Start();
        }

        //Restart device button event leading to confirmation dialog.
        private void restartControllerBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only shows the confirmation; resetOKBtn_Click sends the command.
            if (!deviceActive)
            {
                settingsResponse.Clear();
                settingsResponseText.Foreground = (Brush)converter.ConvertFromString("Red");
                settingsResponse.Append("Device not active");
                return;
            }
            settingsResponseText.Foreground = (Brush)converter.ConvertFromString("Black");
            resetOKBtn.Visibility = Visibility.Visible;
            resetCancelBtn.Visibility = Visibility.Visible;
            confirmText.Text = "Resetting the device will cancel the active connection. Are you sure?";
            dialogOverlay.Visibility = Visibility.Visible;
            clearTableConfirmDialog.Visibility = Visibility.Visible;
        }


        //Collection bound to the users table.
        public ObservableCollection<myGrid> myGridCollection
        {
            get
            {
                // Created on first access, so the binding and the code share one collection.
                if (_gridvalues == null) _gridvalues = new ObservableCollection<myGrid>();
                return _gridvalues;
            }
        }


        //Add a new row into the users table.
        public void addNewGridItem(int row_num, string number, string name)
        {
            // Col1 holds the row number, Col2 the user number and Col3 the name; this column order
            // is what the clipboard CSV parsers here rely on.
            myGrid item = new myGrid() { Col1 = row_num.ToString(), Col2 = number, Col3 = name };
            myGridCollection.Add(item);
        }


        //One row of the users table.
        public class myGrid : ObservableCollection<myGrid>
        {
            public string Col1 { get; set; }
            public string Col2 { get; set; }
            public string Col3 { get; set; }

            /// <summary>
            /// ToString gives the row number.
            /// </summary>
            public override string ToString()
            {
                return Col1;
            }
        }
    }
}
