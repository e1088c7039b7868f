/*
 * Exposes launcher visibility to COM through a lazily created singleton. The launcher window is
 * one static Container, built hidden on first access and then shown or hidden by ToggleLaucher,
 * which also records the requested state for IsLaucherVisible.
 */
using NativeServices;
using System.Runtime.InteropServices;

namespace WinSystemUI
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class SystemUIManager : ISystemUIManager
    {
        private static SystemUIManager? _instance;
        private static Container? _launcherContainer;
        private bool _isLauncherVisible = false;


        private SystemUIManager() { }

        public static SystemUIManager Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new SystemUIManager();

                return _instance;
            }
        }

        public static Container LauncherContainer {
            get
            {
                if (_launcherContainer == null)
                {
                    _launcherContainer = new Container(Program.RouteEnum.Launcher, 800, 600, false, 5)
                    {
                        Size = new System.Drawing.Size(1000, 1000)
                    };
                    // Hidden right after creation, so it stays off-screen until a caller asks to
                    // show it.
                    _launcherContainer.Hide();
                }
                return _launcherContainer;
            }
        }

        public bool IsLaucherVisible()
        {
            // Returns the last value passed to ToggleLaucher (false at first), not a query of the
            // window itself.
            return _isLauncherVisible;
        }

        public void ToggleLaucher(bool isVisible)
        {
            _isLauncherVisible = isVisible;

            if (_isLauncherVisible)
            {
                LauncherContainer.Show();
            }
            else
            {
                LauncherContainer.Hide();
            }
        }
    }
}
