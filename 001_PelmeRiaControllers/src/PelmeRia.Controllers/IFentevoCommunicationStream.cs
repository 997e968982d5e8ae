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

        void Write(byte[] data);

        /// <summary>Reads up to <paramref name="count"/> bytes; returns how many came, 0 when none came within <paramref name="timeoutMs"/>.</summary>
        int Read(byte[] buffer, int offset, int count, int timeoutMs);
    }
}
