/*
 * Plain data classes for the requests. The formatter sends each one as its full type name plus a
 * JSON body of its public properties, so renaming a class or property changes what goes over the
 * pipe.
 */
namespace NativeServices.Communication
{
    // The requests sent to the running Jalrira agent, with the properties their callers set.

    public class RegisterNativeAppRequest
    {
        public int ProcessId { get; set; }
        public string AppName { get; set; }
    }

    public class RegisterUIWindowRequest
    {
        public int ParentAppProcessId { get; set; }
        public string WindowTitle { get; set; }
    }

    public class SetTrackingModeRequest
    {
        public bool Enable6Dof { get; set; }
    }

    public class SetWindowsScalingRequest
    {
        public int Scaling { get; set; }
    }

    public class SetJalriraLayoutsRequest
    {
        public bool Enabled { get; set; }
    }

    /// <summary>
    /// A request with no properties still goes out with its type name and an empty body.
    /// </summary>
    public class OpenLayoutEditorRequest
    {
    }

    public class LoginIsOver
    {
        public bool IsLoginSuccessful { get; set; }
        public string ErrorReason { get; set; }
    }

    public class CheckLoginRequest
    {
        public bool IsLoggedIn { get; set; }
    }
}
