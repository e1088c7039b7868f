namespace NativeServices.Communication
{
    /// <summary>
    /// A reply from the agent: a plain success, a success that carries a payload, or an error.
    /// </summary>
    public abstract class Response
    {
        public virtual bool HasPayload => false;
        public virtual bool HasError => false;
        public virtual object GetPayload() => null;
        public virtual string GetErrorMessage() => null;

        public class SuccessResponse : Response
        {
        }

        public class SuccessWithPayload : Response
        {
            public object Payload { get; set; }
            public override bool HasPayload => true;
            public override object GetPayload() => Payload;
        }

        public class ErrorResponse : Response
        {
            public string ErrorMessage { get; set; }
            public override bool HasError => true;
            public override string GetErrorMessage() => ErrorMessage;
        }
    }
}
