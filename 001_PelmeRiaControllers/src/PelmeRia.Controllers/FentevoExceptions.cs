namespace PelmeRia.Controllers
{
    /// <summary>
    /// Error reported by a controller or by the library.
    /// </summary>
    public class FentevoException : Exception
    {
        public FentevoException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Data that a controller cannot take or that it returned malformed.
    /// </summary>
    public class FentevoExceptionBadData : FentevoException
    {
        public FentevoExceptionBadData(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Communication with a controller failed.
    /// </summary>
    public class FentevoExceptionCommunication : FentevoException
    {
        public FentevoExceptionCommunication(string message) : base(message)
        {
        }
    }
}
