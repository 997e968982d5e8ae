namespace Fentevo.SDK.V9
{
    /// <summary>
    /// Communication line to V9 controllers. The caller hands in an implementation.
    /// A status >= 0 is success; a negative one is a <see cref="CommunicationError"/> or a socket or serial error.
    /// </summary>
    public abstract class SDKCommunication
    {
        public abstract int Open();

        public abstract void Close();

        public abstract bool IsConnected();

        public abstract int Reconnect();

        /// <summary>Sets the controller address, or with primary false its second address (TCP port 10000 + address).</summary>
        public abstract int ChangeControllerAddress(byte address, byte newAddress, bool primary, byte param);

        /// <summary>Reads a part of a table; returns the number of bytes read, kept for <see cref="GetReplyData"/>.</summary>
        public abstract int ReadTable(byte address, SDKV9Table table, uint offset, uint length, SDKV9Attributes attributes, byte param, uint accessKey);

        /// <summary>Copies the first length bytes of the last reply into data.</summary>
        public abstract int GetReplyData(int length, ref byte[]? data);

        public abstract int WriteTable(byte address, SDKV9Table table, uint offset, uint length, byte[] data, SDKV9Attributes attributes, byte param, uint accessKey);

        public abstract int ReWriteTable(byte address, SDKV9Table table, uint offset, uint length, byte[] data, SDKV9Attributes attributes, byte param);

        /// <summary>Clears a table (all bytes 0xFF).</summary>
        public abstract int ClearTable(byte address, SDKV9Table table, byte param);

        public abstract int Security(byte address, SDKV9SecSubcommands subcommand, uint offset, ushort length, byte[] data, SDKV9Attributes attributes, byte param);

        public abstract int ExecuteFunction(byte address, byte reader, SDKV9Functions function, byte param, SDKV9Attributes attributes);

        /// <summary>Executes a function that carries data.</summary>
        public abstract int ExecuteFunction2(byte address, byte reader, SDKV9Functions function, byte param, byte[] data, byte length, SDKV9Attributes attributes);

        public abstract int ExecuteMacro2(byte address, byte reader, ushort macroId, byte param, byte[] data, byte length, SDKV9Attributes attributes);

        /// <summary>Changes one field of a macro.</summary>
        public abstract int ChangeMacro2(byte address, ushort macroId, byte field, byte[] value, SDKV9Attributes attributes);

        public abstract int SetCounter(byte address, byte param, byte counterId, int value);
    }
}
