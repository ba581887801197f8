// Stand-in for the application object of rzdcxLib, an outside DICOM toolkit (a COM library that
// no package registry serves). It writes no log: it only keeps the name that it is given, so that
// the program can start without the toolkit.
namespace rzdcxLib
{
    public class DCXAPP
    {
        private string logName;

        public void StartLogging(string name)
        {
            logName = name;
        }
    }
}
