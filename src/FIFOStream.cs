/*
 * Keeps a fixed-size circular byte buffer that a producer fills with Write or WriteByte and a
 * consumer drains with Read, ReadByte or ReadLine, with one mutex guarding the index and count
 * updates. Readers raise LowBuffer whenever fewer bytes are held than LowBufThreshold times the
 * capacity, which asks the producer for more data. Outgoing commands are never stored; they go
 * straight to SendCommandEvent. ReadLine splits the stream into messages: a binary frame that
 * starts with the brand's two-byte prefix is cut by the length field in its header, and any other
 * data is cut at the next '\n'. EndWrite lets readers drain what is left, while EndRead also flags
 * an error.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

public class FIFOStream : IDisposable
{
    /// <summary>
    /// BufSize fixes the capacity, and Brand picks the binary framing that ReadLine uses.
    /// </summary>
    public FIFOStream(int BufSize, DevConfigs.ReceiverBrand Brand)
    {
        InternalBuf = new Byte[BufSize];
        // Resets the indexes and count. No handler can be attached yet, so the LowBuffer raise
        // inside has no listener here.
        DiscardInBuffer();

        // ReadByte and ReadLine only test the timeout when m_ReadTimeout > 0, so zero also means
        // wait forever.
        m_ReadTimeout = -1; // infinite
        m_EndOfStream = false;
        m_ErrorOccured = false;

        // With 0.5 and a 1024-byte buffer, readers raise LowBuffer while fewer than 512 bytes are
        // held.
        LowBufThreshold = 0.5;

        ReadWriteMut = new Mutex();

        // For a little-endian brand with offset 4 and trailer 2, a frame whose length bytes are
        // 0x10 0x00 is 4 + 2 + 16 + 2 = 24 bytes long.
        switch (Brand)
        {
            case DevConfigs.ReceiverBrand.FENRIMEX_FENRIMEX:
                BinaryDataPrefix = new byte[2] { 0xF1, 0xD9 };
                // PayloadLenOffset is where the 2-byte payload length starts, counted from the
                // first prefix byte. AfterPLLength is the number of bytes that follow the payload,
                // such as a checksum.
                PayloadLenOffset = 4;
                AfterPLLength = 2;
                BigEndian = false;
                break;
            case DevConfigs.ReceiverBrand.FENRIMEX_DIRECT:
                BinaryDataPrefix = new byte[2] { 0xB5, 0x62 };   // u-blox message prefix
                PayloadLenOffset = 4;
                AfterPLLength = 2;
                BigEndian = false;
                break;
            case DevConfigs.ReceiverBrand.AGN900:
                BinaryDataPrefix = new byte[2] { 0xA0, 0xA2 };   // SirF message prefix
                // Here the length sits right after the prefix and is big-endian, so the bytes 0x00
                // 0x08 give a frame of 2 + 2 + 8 + 4 = 16 bytes.
                PayloadLenOffset = 2;
                AfterPLLength = 4;
                BigEndian = true;
                break;
            case DevConfigs.ReceiverBrand.AGN900_BETA:
                BinaryDataPrefix = new byte[2] { 0x81, 0xFF };
                PayloadLenOffset = 4;
                AfterPLLength = 2;
                BigEndian = false;
                break;
            default:
                BinaryDataPrefix = new byte[2] { 0xB5, 0x62 };   // u-blox message prefix
                PayloadLenOffset = 4;
                AfterPLLength = 2;
                BigEndian = false;
                break;
        }
    }


    private void OnDispose() {
        this.Close();
    }

    public event SendCommand SendCommandEvent;
    protected void OnSendCommandEvent(byte[] buf, int offset, int count) {
        if (SendCommandEvent != null) {
            SendCommandEvent(buf, offset, count);
        }
    }

    public event EventHandler LowBuffer;
    protected void OnLowBuffer(object sender, EventArgs e) {
        if (LowBuffer != null) {
            LowBuffer(sender, e);
        }
    }

    public event EventHandler StreamClosed;
    protected void OnStreamClosed(object sender, EventArgs e) {
        if (StreamClosed != null) {
            StreamClosed(sender, e);
        }
    }


    /// <summary>
    /// Raises StreamClosed and then closes the mutex. Any later read or write that waits on
    /// ReadWriteMut fails, so Close belongs after the last buffer access.
    /// </summary>
    public void Close() {
        OnStreamClosed(this, null);
        ReadWriteMut.Close();
    }

    /// <summary>
    /// Empties the buffer by resetting the indexes and count without clearing the array. LowBuffer
    /// is raised first, and no mutex is taken.
    /// </summary>
    public void DiscardInBuffer() {
        OnLowBuffer(this, null);

        // update index after internal buf is read by other thread
        ReadPos = 0;
        WritePos = 0;
        m_Count = 0;
    }


    /// <summary>
    /// Sets both flags, so IsOpen turns false at once and the next pass of ReadLine's loop throws
    /// IOException even if bytes remain.
    /// </summary>
    public void EndRead() {
        m_ErrorOccured = true;
        m_EndOfStream = true;
    }

    /// <summary>
    /// Only ends the stream: held bytes can still be read, ReadByte returns -1 once the buffer is
    /// empty, and IsOpen stays true until Count reaches 0.
    /// </summary>
    public void EndWrite() {
        m_EndOfStream = true;
    }

    /// <summary>
    /// Returns the next byte without consuming it, or -1 when empty. It reads without taking the
    /// mutex.
    /// </summary>
    public int Peek() {
        if (m_Count < InternalBuf.Length * LowBufThreshold) {
            OnLowBuffer(this, null);
        }
        if (m_Count != 0) {
            // If at the same time as We Peek, Another Thread read all buffer,
            // It may read empty to front.
            return InternalBuf[ReadPos];
        }
        else {
            return -1;
        }
    }

    /// <summary>
    /// Copies at most count bytes, fewer if fewer are held, and returns how many were copied. It
    /// never waits, so 0 means the buffer was empty.
    /// </summary>
    public int Read(byte[] buf, int offset, int count) {
        if (m_Count < InternalBuf.Length * LowBufThreshold) {
            OnLowBuffer(this, null);
        }

        ReadWriteMut.WaitOne();
        int readCount;

        readCount = count;
        if (count > m_Count) readCount = m_Count;

        int tmp;

        // A span that crosses the array end is copied in two pieces. With length 8, ReadPos 6 and
        // 5 bytes, 2 come from indexes 6..7 and 3 from 0..2, and ReadPos becomes 3.
        if (ReadPos + readCount > InternalBuf.Length) {
            tmp = InternalBuf.Length - ReadPos;
            Array.Copy(InternalBuf, ReadPos, buf, offset, tmp);
            Array.Copy(InternalBuf, 0, buf, offset + tmp, readCount - tmp);
        }
        else {
            Array.Copy(InternalBuf, ReadPos, buf, offset, readCount);
        }

        ReadPos = (ReadPos + readCount) % InternalBuf.Length;
        m_Count = m_Count - readCount;
        ReadWriteMut.ReleaseMutex();
        return readCount;
    }

    public int ReadByte() {
        // Once the stream has ended, an empty buffer returns -1 at once without asking the
        // producer for data.
        if (m_EndOfStream) {
            if (m_Count == 0) {
                return -1;
            }
        }
        else {
            if (m_Count < InternalBuf.Length * LowBufThreshold)
                OnLowBuffer(this, null);
        }

        int readChar = -1;

        // Wait while no char to Read
        int pfstart = Environment.TickCount;
        // Polls every 20 ms and keeps raising LowBuffer so the producer refills the buffer, until
        // EndWrite or EndRead ends the stream.
        while (m_Count == 0) {
            if (m_EndOfStream) {
                return -1;
            }
            Thread.Sleep(20);
            // TickCount is in milliseconds, so the timeout is measured from the call's start, not
            // from the last poll.
            if (m_ReadTimeout > 0 && (Environment.TickCount - pfstart > m_ReadTimeout)) {
                throw new TimeoutException("ReadByte Timeout");
            }
            OnLowBuffer(this, null);
        }

        ReadWriteMut.WaitOne();
        readChar = InternalBuf[ReadPos];
        ReadPos = (ReadPos + 1) % InternalBuf.Length;
        m_Count = m_Count - 1;
        ReadWriteMut.ReleaseMutex();
        return readChar;
    }


    /// <summary>
    /// Returns a whole binary frame including prefix and trailer, or a text line without its '\n'
    /// and one preceding '\r'. It polls every 30 ms until a message is complete, and it can return
    /// null after the stream has ended.
    /// </summary>
    public byte[] ReadLine() {
        int i;
        byte[] lineBuffer = null;

        // find line from current reading position
        int pos = ReadPos, numRead, payloadLength, gotBinaryPrefix = 0, lengthToRead = 2;
        bool isFirstRead = true;

        int pfstart = Environment.TickCount;
        while (lineBuffer == null) {
            if (m_ErrorOccured) {
                throw new IOException("An error occured at " + "SerialPort");
            }
            if (m_Count < InternalBuf.Length * LowBufThreshold) {
                OnLowBuffer(this, null);
            }
            //////////////////////////////////////////////////////////////////////
            if (m_Count < lengthToRead) { }
            else {
                //Am I reading binary message?
                if (gotBinaryPrefix == 0) {
                    // Decided once per call from the first two bytes: 1 means binary and -1 means
                    // text, and the choice holds for the rest of the call.
                    if ((InternalBuf[ReadPos] == BinaryDataPrefix[0]) && (InternalBuf[(ReadPos + 1) % InternalBuf.Length] == BinaryDataPrefix[1])) {
                        gotBinaryPrefix = 1;
                        lengthToRead = PayloadLenOffset + 2;
                    }
                    else {
                        gotBinaryPrefix = -1;
                    }
                }

                if (gotBinaryPrefix > 0) //is a Binary message
                {
                    if (m_Count >= (PayloadLenOffset + 2)) {
                        //read Payload Length
                        if (BigEndian) {
                            // Both orders read the same two header bytes. Big-endian 0x01 0x2C and
                            // little-endian 0x2C 0x01 both give 300.
                            payloadLength = InternalBuf[(ReadPos + PayloadLenOffset) % InternalBuf.Length] * 256 + InternalBuf[(ReadPos + PayloadLenOffset + 1) % InternalBuf.Length];
                        }
                        else {
                            payloadLength = InternalBuf[(ReadPos + PayloadLenOffset) % InternalBuf.Length] + InternalBuf[(ReadPos + PayloadLenOffset + 1) % InternalBuf.Length] * 256;
                            
                        }
                        numRead = PayloadLenOffset + 2 + payloadLength + AfterPLLength;

                        // An oversized frame is returned as just its first prefix byte, so the
                        // next call examines the data from the following byte.
                        if (numRead > InternalBuf.Length) {
                            // Binary message length is too big for buffer size we set, 
                            // To prevent blocked by this binary message,
                            // We will read one Byte only
                            lineBuffer = new Byte[1];
                            Read(lineBuffer, 0, 1);
                            lengthToRead = 2;
                            break;
                        }
                        else {
                            lengthToRead = numRead;

                            if (m_Count >= numRead) {
                                //try to read whole binary message
                                lineBuffer = new Byte[numRead];
                                Read(lineBuffer, 0, numRead);
                                lengthToRead = 2;
                                break;
                            }
                        }
                    }
                }
                else {
                    ReadWriteMut.WaitOne();
                    i = pos;

                    //try to read NMEA message
                    while ((i != WritePos && i < InternalBuf.Length) || isFirstRead) {//Not only read only one time
                        if (isFirstRead)
                            isFirstRead = false;
                        if (InternalBuf[i] == '\n') {
                            // idx0 is the line length up to the '\n'. With length 16, ReadPos 14
                            // and '\n' at index 1, idx0 = 16 - 14 + 1 = 3 and numRead = 4.
                            int idx0 = i - ReadPos;
                            if (idx0 < 0)
                                idx0 = InternalBuf.Length - ReadPos + i;
                            numRead = idx0 + 1;
                            // A '\n' at ReadPos is an empty line, and skipping the '\r' test keeps
                            // it from looking at the byte before the line.
                            if (i != ReadPos) {
                                // strip '\r' if one exist
                                if (InternalBuf[(i + InternalBuf.Length - 1) % InternalBuf.Length] == '\r') {
                                    idx0 -= 1;
                                }
                            }
                            lineBuffer = new Byte[idx0];
                            if (i < ReadPos) {
                                int idx = InternalBuf.Length - ReadPos;
                                if (idx > idx0)
                                    Array.Copy(InternalBuf, ReadPos, lineBuffer, 0, idx0);
                                else {
                                    Array.Copy(InternalBuf, ReadPos, lineBuffer, 0, idx);
                                    Array.Copy(InternalBuf, 0, lineBuffer, idx, idx0 - idx);
                                }
                            }
                            else {
                                Array.Copy(InternalBuf, ReadPos, lineBuffer, 0, idx0);
                            }
                            // numRead includes the '\r' and '\n', so both are consumed even though
                            // neither is returned.
                            m_Count = m_Count - numRead;
                            ReadPos = (i + 1) % InternalBuf.Length;

                            break;
                        }//found '\n'
                        i++;
                    }

                    // Text with no '\n' that fills the buffer leaves the writer no room to add
                    // one, so it is returned as a line of its own.
                    if (lineBuffer == null && m_Count >= InternalBuf.Length - 1) {
                        lineBuffer = new Byte[m_Count];
                        Read(lineBuffer, 0, m_Count);
                    }

                    ReadWriteMut.ReleaseMutex();

                    // Saves where the scan stopped so the next pass continues from there.
                    pos = i % InternalBuf.Length;
                }
                //////////////////////////////////////////////////////////////////////
            }

            if (lineBuffer == null) {
                if (m_EndOfStream) {
                    // At end of stream, leftover text without a '\n' gets one appended so the next
                    // pass returns it as the last line. A partial binary frame ends the call with
                    // null.
                    if (m_Count > 0 && gotBinaryPrefix < 0 && InternalBuf[ReadPos] != '\n') {
                        // append Line Ending if necessary
                        WriteByte((byte)'\n');
                        continue;
                    }
                    break;
                }
                if (m_ReadTimeout > 0 && (Environment.TickCount - pfstart) > m_ReadTimeout) {
                    throw new TimeoutException("ReadLine Timeout");
                }
                Thread.Sleep(30);
            }
        }
        return lineBuffer;
    }



    /// <summary>
    /// Unrolls the ring so the oldest byte moves to index 0, then resizes the array to value. Going
    /// from 8 to 4 with 6 bytes held keeps the oldest 4, sets Count to 4 and puts WritePos at 0.
    /// </summary>
    public void SetLength(int value) {
        Byte[] tmp = new Byte[InternalBuf.Length];

        ReadWriteMut.WaitOne();
        Array.Copy(InternalBuf, ReadPos, tmp, 0, InternalBuf.Length - ReadPos);
        Array.Copy(InternalBuf, 0, tmp, InternalBuf.Length - ReadPos, ReadPos);

        Array.Resize(ref tmp, value);

        ReadPos = 0;
        if (m_Count > tmp.Length) m_Count = tmp.Length;

        WritePos = m_Count % tmp.Length;
        InternalBuf = tmp;
        ReadWriteMut.ReleaseMutex();
    }

    /// <summary>
    /// Hands the bytes to SendCommandEvent without touching the buffer. With no subscriber, the
    /// command goes nowhere.
    /// </summary>
    public void SendCmd(byte[] buf, int offset, int count) {
        OnSendCommandEvent(buf, offset, count);
    }

    public void SendCmd(String s) {
        // ASCII encodes one byte per character.
        SendCmd(Encoding.ASCII.GetBytes(s), 0, s.Length);
    }

    /// <summary>
    /// A write that does not fit throws before anything is copied, so data is never partly written.
    /// The wrap split works as it does in Read.
    /// </summary>
    public void Write(byte[] buf, int offset, int count) {
        if ((m_Count + count) > InternalBuf.Length) throw new OverflowException("Internal buffer overflowed");

        ReadWriteMut.WaitOne();

        int tmp;

        if (WritePos + count > InternalBuf.Length) {
            tmp = InternalBuf.Length - WritePos;
            Array.Copy(buf, offset, InternalBuf, WritePos, tmp);
            Array.Copy(buf, offset + tmp, InternalBuf, 0, count - tmp);
        }
        else {
            Array.Copy(buf, offset, InternalBuf, WritePos, count);
        }
        WritePos = (WritePos + count) % InternalBuf.Length;
        m_Count = m_Count + count;
        ReadWriteMut.ReleaseMutex();
    }

    /// <summary>
    /// Throws once m_Count + 1 reaches the length. With length 8 and 7 bytes held, this call
    /// throws, even though Write could still add one byte.
    /// </summary>
    public void WriteByte(byte value) {
        if ((m_Count + 1) >= InternalBuf.Length) throw new OverflowException("Internal buffer overflowed");

        ReadWriteMut.WaitOne();

        InternalBuf[WritePos] = value;
        WritePos = (WritePos + 1) % InternalBuf.Length;

        m_Count = m_Count + 1;
        ReadWriteMut.ReleaseMutex();
    }

    public delegate void SendCommand(byte[] buf, int offset, int count);



    public double LowBufThreshold {
        get { return m_LowBufThreshold; }
        set { m_LowBufThreshold = value; }
    }

    /// <summary>
    /// True while no error is flagged and the stream is either still being written or still holds
    /// bytes.
    /// </summary>
    public bool IsOpen {
        get {
            if (!m_ErrorOccured && (!m_EndOfStream || m_Count != 0)) {
                return true;
            }
            else {
                return false;
            }
        }
    }

    public int Count {
        get { return m_Count; }
    }

    public int Length {
        get { return InternalBuf.Length; }
    }

    public int ReadTimeout {
        get { return m_ReadTimeout; }
        set { m_ReadTimeout = value; }
    }

    /// <summary>
    /// Returns the field itself, so changing its contents changes what ReadLine matches.
    /// </summary>
    public byte[] BinaryPrefix {
        get { return BinaryDataPrefix; }
    }

    /// <summary>
    /// Only the disposing path closes the stream; passing false does nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
        if (disposing)
            OnDispose();
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private byte[] InternalBuf;
    /// <summary>
    /// ReadPos is the oldest held byte and WritePos the next free slot. They are equal both when
    /// the buffer is empty and when it is full, and m_Count tells the two apart.
    /// </summary>
    private int ReadPos;
    private int WritePos;
    private int m_Count;
    private bool m_ErrorOccured;
    private bool m_EndOfStream;
    private int m_ReadTimeout;
    private double m_LowBufThreshold;

    private byte[] BinaryDataPrefix;
    /// <summary>
    /// Set by the constructor's brand switch and never changed after that.
    /// </summary>
    private int PayloadLenOffset, AfterPLLength;
    private Boolean BigEndian;

    /// <summary>
    /// Mutex is re-entrant for the thread that owns it, which lets ReadLine call Read while already
    /// holding it.
    /// </summary>
    private Mutex ReadWriteMut;
}
