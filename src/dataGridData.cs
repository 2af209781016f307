/*
 * Plain data holder with three settable string properties and no logic.
 */
using System.Windows;
using MahApps.Metro.Controls;

namespace MahAppsExample1
{
    public class dataGridData
    {
        /// <summary>
        /// Each property starts null until a caller assigns it.
        /// </summary>
        public string Col1 { get; set; }
        public string Col2 { get; set; }
        public string Col3 { get; set; }
    }
}
