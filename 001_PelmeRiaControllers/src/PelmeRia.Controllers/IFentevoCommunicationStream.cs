namespace PelmeRia.Controllers
{
    /// <summary>
    /// Byte stream to a V7 controller, handed in by the caller.
    /// </summary>
    public interface IFentevoCommunicationStream
    {
        /// <summary>Drops whatever is waiting to be read.</summary>
        void Clear();

        void Close();
    }
}
