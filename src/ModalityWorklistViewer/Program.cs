/*
 * Creates a DCXAPP object from rzdcxLib and starts its logging with a fixed string argument, then
 * runs MainForm in a single-threaded apartment. Any exception that escapes startup or the form's
 * run is shown in a message box, and the program then ends.
 */
using System;
using System.Windows.Forms;
using rzdcxLib;

namespace ModalityWorklistViewer
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                DCXAPP app = new DCXAPP();
                app.StartLogging("5%$5^&*JAKncjs/**");
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {                
                MessageBox.Show(ex.Message);               
            }
        }
    }
}
