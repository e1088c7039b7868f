namespace NativeCode
{
    /// <summary>
    /// The outcomes of sending a feedback form; FeedbackFormService maps each to the text the page
    /// shows.
    /// </summary>
    public enum FeedbackFormErrorCodes
    {
        Success,
        NotLoggedIn,
        NoConnection,
        SocketException,
        NoAttachmentFile,
        AttachmentUploadFailed,
        InternalError,
        Unknown
    }
}
