/*
 * Holds one byte of the parsed image together with its absolute address, read and changed through
 * getter and setter methods.
 */
namespace Ralrono
{
    public class MaskByte
    {
        private uint _mAddr;
        private byte _mValue;

        public MaskByte(uint addr, byte val)
        {
            _mAddr = addr;
            _mValue = val;
        }

        /// <summary>
        /// Defaults to address 0 and value 0.
        /// </summary>
        public MaskByte() : this(0,0)
        {
        }

        public void SetAddr(uint addr)
        {
            _mAddr = addr;
        }

        public uint GetAddr() { return _mAddr; }

        public void SetValue(byte value)
        {
            _mValue = value;
        }

        public byte GetValue()
        {
            return _mValue;
        }
    }
}
