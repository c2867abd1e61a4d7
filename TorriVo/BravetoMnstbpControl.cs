/*
 * Drives a radio parent unit over a serial port and, through it, a set of numbered child units.
 * Open sets up the port, and its DataReceived handler feeds every byte to parse_packet.
 * parse_packet is a state machine that rebuilds framed packets and passes each complete data part
 * to processing_data_part. That method handles messages from the parent itself there and sends
 * child replies on to parse_data_part. Child commands put an ID, a response ID, a command code and
 * their arguments in a data part. They write it and then poll the responses list, which the
 * receive thread marks when a reply with the same child ID and response ID arrives. Parent setting
 * commands poll ackParents counters in the same way. Each child's register contents are mirrored
 * in a TwlS01lcHandle, filled by the receive thread and read by the Read methods after a
 * successful round trip. Open must succeed before any command is sent.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace TorriVo
{
    /// <summary>
    /// One instance owns one port. Three locks split the shared state: lockserial for port reads,
    /// writes and Close; lockResponse for responses, ackParents and responseID; lockTwlS01lcHandles
    /// for the child handle list.
    /// </summary>
    public class BravetoMnstbpControl
    {
        /// <summary>
        /// Replaced by Open each time. Until Open succeeds this unopened instance makes IsOpen
        /// false, so every command returns its "not open" code.
        /// </summary>
        private SerialPort serialPort = new SerialPort();
        private object lockserial = new object();
        /// <summary>
        /// States of parse_packet in the order a frame's bytes arrive. A byte that does not fit
        /// sends the machine back to WAIT_HEADER_H.
        /// </summary>
        private enum STAT_PARSE_MSG_HEAD
        {
            WAIT_HEADER_H,
            WAIT_HEADER_L,
            WAIT_PACK_LEN_H,
            WAIT_PACK_LEN_L,
            WAIT_DATA_PART,
            WAIT_CHECKSUM,
            WAIT_FOOTER,
        }

        /// <summary>
        /// Kept between DataReceived events, so a frame split across several reads is still
        /// reassembled.
        /// </summary>
        private STAT_PARSE_MSG_HEAD stat_parse_msg = STAT_PARSE_MSG_HEAD.WAIT_HEADER_H;
        /// <summary>
        /// Data-part length decoded from the two length bytes. Only 1 to rcv_data_part.Length
        /// (1024) is accepted.
        /// </summary>
        private int len_data_part = 0;
        /// <summary>
        /// Data bytes stored so far in the current frame; check_sum also uses it as the length.
        /// </summary>
        private int cnt_data_part = 0;
        /// <summary>
        /// Reused for every frame. processing_data_part runs synchronously inside parse_packet, so
        /// it finishes with these bytes before the next frame starts overwriting them.
        /// </summary>
        private byte[] rcv_data_part = new byte[1024];
        private byte[] rcv_buffer = new byte[1024];
        /// <summary>
        /// Number of write attempts per command, used by the child request path and both parent-ack
        /// senders.
        /// </summary>
        private int num_retry = 3;
        /// <summary>
        /// Poll interval in milliseconds while waiting for a reply or an ack.
        /// </summary>
        private int span_rcv_check = 20;
        /// <summary>
        /// Wait per attempt in milliseconds. With the defaults, each attempt polls 400 / 20 = 20
        /// times, so a command with 3 attempts gives up after about 1.2 s.
        /// </summary>
        private int rcv_time_out = 400;

        private object lockTwlS01lcHandles = new object();
        /// <summary>
        /// A handle is only created when parse_data_part accepts a child reply with ID 1..99 and
        /// result code 0. SearchChildUnitAsync empties the list.
        /// </summary>
        public List<TwlS01lcHandle> twlS01lcHandles { get; private set; } = new List<TwlS01lcHandle>();

        public object lockResponse = new object();
        /// <summary>
        /// One entry per (child ID, response ID) pair. register_response resets an entry for reuse
        /// instead of adding a duplicate.
        /// </summary>
        private List<Response> responses = new List<Response>();
        /// <summary>
        /// One counter per (code1, code2) pair of a parent command. processing_data_part increments
        /// nAck when the parent echoes that pair.
        /// </summary>
        private List<AckParent> ackParents = new List<AckParent>();

        /// <summary>
        /// Build buffer shared by ReadDataRegister, ReadHoldRegister and PresetHoldRegister. After
        /// the 5-byte header, 123 register bytes fit.
        /// </summary>
        private byte[] data_part = new byte[128];
        private byte[] buf_send = new byte[128];
        /// <summary>
        /// Tick count advanced by Timer_Elapsed and read by get_elapsed_time_10ms.
        /// </summary>
        private int cnt_10ms = 0;
        /// <summary>
        /// Four independent start marks for elapsed-time measurement; send_data resets slot 0.
        /// </summary>
        private int[] start_cnt_10ms = new int[4];
        /// <summary>
        /// Epoch that the seconds counts in time-stamped AD values are added to.
        /// </summary>
        private DateTime date0 = new DateTime(2000, 1, 1, 0, 0, 0);

        /// <summary>
        /// Last issued response ID; get_new_response_id cycles it through 1..127 and then 0.
        /// </summary>
        private byte responseID = 0;

        /// <summary>
        /// Set by the receive thread from a parent 0xF1 message (only the lower SID field).
        /// </summary>
        public int SIDParent;
        /// <summary>
        /// Set from a DBCMD_GET channel reply; GetChannelOfParentDevice returns it.
        /// </summary>
        public byte ChParent;
        /// <summary>
        /// Set from a DBCMD_GET app ID reply; GetAppIdOfParentDevice returns it.
        /// </summary>
        public UInt32 AppIDParent;

        public bool IsOpen
        {
            get
            {
                return serialPort.IsOpen;
            }
        }

        /// <summary>
        /// Receives the buffer of time-stamped AD values a child pushes. Raised on the receive
        /// thread while lockTwlS01lcHandles is held.
        /// </summary>
        public delegate void ADValBufferDataArrivedEventHandler(ADValBufferDataRecievedEventArgs args);
        public event ADValBufferDataArrivedEventHandler OnADValBufferDataArrived;

        /// <summary>
        /// Raised for every accepted child reply before command-specific handling, on the receive
        /// thread and under lockTwlS01lcHandles.
        /// </summary>
        public delegate void OnDataArrivedFromChildUnitEventHandler(DataArrivedFromChildUnitEventArgs args);
        public event OnDataArrivedFromChildUnitEventHandler OnDataArrivedFromChildUnit;

        /// <summary>
        /// Returns 0 on success or -1 if SerialPort.Open throws, after writing the message to the
        /// console. An already open port is closed first, and the new port is set to 115200 baud, 8
        /// data bits, no parity, one stop bit.
        /// </summary>
        public int Open(string serialPortNumber)
        {
            if(serialPort.IsOpen)
            {
                Close();
            }
            // A fresh port each time, so the DataReceived handler below is the only one it has.
            serialPort = new SerialPort();

            serialPort.PortName = serialPortNumber;
            serialPort.BaudRate = 115200;
            serialPort.Parity = Parity.None;
            serialPort.StopBits = StopBits.One;
            serialPort.DataBits = 8;
            serialPort.Handshake = Handshake.None;
            serialPort.RtsEnable = true;
            // Runs on a thread-pool thread. It drains every byte available now, then parses
            // outside lockserial, so writers are not held up while packets are processed.
            serialPort.DataReceived += (s, e) => {
                SerialPort sp = (SerialPort)s;

                byte[] data;
                lock (lockserial)
                {
                    // Close takes the same lock, so the port cannot close between this check and the read.
                    if (!sp.IsOpen)
                    {
                        return;
                    }
                    int rcv_length = sp.BytesToRead;
                    data = new byte[rcv_length];
                    serialPort.Read(data, 0, data.Length);
                }

                // Each byte advances the state machine, so one read can end one frame and begin
                // the next.
                foreach (var c in data)
                {
                    parse_packet(c);
                }

            };

            try
            {
                serialPort.Open();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Adds one tick per elapsed event.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            cnt_10ms++;
        }

        /// <summary>
        /// Exceptions from closing are swallowed. Taking lockserial makes a DataReceived handler
        /// that is already inside its lock finish reading first; later events see the port closed
        /// and return.
        /// </summary>
        public void Close()
        {
            try
            {
                lock (lockserial)
                {
                    if(serialPort.IsOpen)
                    {
                        serialPort.Close();
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Values below span_rcv_check (20) give zero polls per attempt, so child commands then
        /// fail even when a reply arrives.
        /// </summary>
        public void SetRecieveTimeout(int time_out)
        {
            rcv_time_out = time_out;
        }

        public int GetTimeOut()
        {
            return rcv_time_out;
        }

        /// <summary>
        /// With 0, child commands write nothing and fail, and parent commands report -1.
        /// </summary>
        public void SetNumRetry(int num_retry)
        {
            this.num_retry = num_retry;
        }

        public int GetNumRetry()
        {
            return num_retry;
        }

        /// <summary>
        /// Sets a flag only; nothing is sent now. The flag is read when this child next pushes its
        /// AD buffer and goes back to it in the MEASUREMENT_RESPONSE. Returns -1 if the port is
        /// closed and -2 if no handle exists for id, that is, the child has not replied since the
        /// last search.
        /// </summary>
        public int ReserveStopLowRateMeasurement(byte id)
        {
            if (!IsOpen)
            {
                return -1;
            }

            TwlS01lcHandle target_lc = twlS01lcHandles.FirstOrDefault((q) => q.ID == id);
            if (target_lc == null)
            {
                return -2;
            }

            target_lc.ReserveStopLowRateMeasurement = true;
            return 0;
        }

        /// <summary>
        /// Clears the stop flag so the next measurement response reports 0x00. Return codes are the
        /// same as ReserveStopLowRateMeasurement.
        /// </summary>
        public int CancelReserveStopLowRateMeasurement(byte id)
        {
            if (!IsOpen)
            {
                return -1;
            }

            TwlS01lcHandle target_lc = twlS01lcHandles.FirstOrDefault((q) => q.ID == id);
            if (target_lc == null)
            {
                return -2;
            }

            target_lc.ReserveStopLowRateMeasurement = false;
            return 0;
        }

        /// <summary>
        /// Flag copied into NextEnterRemote of the next measurement response to this child. Return
        /// codes are the same as ReserveStopLowRateMeasurement.
        /// </summary>
        public int ReserveNextEnterRemote(byte id)
        {
            if (!IsOpen)
            {
                return -1;
            }

            TwlS01lcHandle target_lc = twlS01lcHandles.FirstOrDefault((q) => q.ID == id);
            if (target_lc == null)
            {
                return -2;
            }

            target_lc.ReserveNextEnterRemote = true;
            return 0;
        }

        /// <summary>
        /// Clears the enter-remote flag; return codes are the same as
        /// ReserveStopLowRateMeasurement.
        /// </summary>
        public int CancelReserveNextEnterRemote(byte id)
        {
            if (!IsOpen)
            {
                return -1;
            }

            TwlS01lcHandle target_lc = twlS01lcHandles.FirstOrDefault((q) => q.ID == id);
            if (target_lc == null)
            {
                return -2;
            }

            target_lc.ReserveNextEnterRemote = false;
            return 0;
        }

        /// <summary>
        /// Returns (-1) if the port is closed, (-2) if the range is out of bounds or no handle
        /// exists, (-3) on no reply or a nonzero result code, otherwise (0, values). The values
        /// come from the handle's DataRegister, which parse_data_part filled while handling the
        /// reply. For example, start 4 with count 3 copies bytes 4, 5 and 6.
        /// </summary>
        public async Task<Tuple<int, byte[]>> ReadDataRegister(byte id, byte start_addr, byte num_register)
        {
            if (!IsOpen)
            {
                return new Tuple<int, byte[]>(-1, null);
            }

            int size_data_part = 0;

            if (start_addr + num_register > Constants.DataRegisterContents.Length)
            {
                return new Tuple<int, byte[]>(-2, null);
            }

            // Taken before the data part is built so the reply can be matched to this request.
            byte responseID = get_new_response_id();

            // Data-part layout: child ID, response ID, command code, start address, register
            // count.
            data_part[size_data_part++] = id;
            data_part[size_data_part++] = responseID;
            data_part[size_data_part++] = (byte)MbCommandCode.READ_DATA_REGISTER;
            data_part[size_data_part++] = start_addr;
            data_part[size_data_part++] = num_register;

            var r = await send_data_part_check_response_async(data_part, size_data_part);
            if (r != 0)
            {
                return new Tuple<int, byte[]>(-3, null);
            }

            byte[] vals;
            // Taken so the copy cannot interleave with the receive thread writing the same array.
            lock (lockTwlS01lcHandles)
            {
                var target_handle = twlS01lcHandles.FirstOrDefault((q) => q.ID == id);
                if (target_handle == null)
                {
                    return new Tuple<int, byte[]>(-2, null);
                }
                var dataRegisterContents = target_handle.DataRegister;

                vals = new byte[num_register];
                Array.Copy(dataRegisterContents, start_addr, vals, 0, num_register);
            }

            return new Tuple<int, byte[]>(0, vals);
        }


        /// <summary>
        /// Increments under lockResponse and wraps after 0x7F, so 127 becomes 0 and IDs repeat
        /// every 128 commands.
        /// </summary>
        private byte get_new_response_id()
        {
            lock (lockResponse)
            {
                responseID++;
                if (responseID > 0x7f)
                {
                    responseID = 0;
                }
                return responseID;
            }
        }

        /// <summary>
        /// Same flow as ReadDataRegister on the hold registers, except that a missing handle gives
        /// -4. The count is range-checked as an int and then sent as one byte.
        /// </summary>
        public async Task<Tuple<int, byte[]>> ReadHoldRegister(byte id, byte start_addr, int num_register)
        {
            if (!IsOpen)
            {
                return new Tuple<int, byte[]>(-1, null);
            }

            int i = 0;

            if (start_addr + num_register > Constants.HoldRegisterContents.Length)
            {
                return new Tuple<int, byte[]>(-2, null);
            }

            data_part[i++] = id;
            data_part[i++] = get_new_response_id();
            data_part[i++] = (byte)MbCommandCode.READ_HOLD_REGISTER;
            data_part[i++] = start_addr;
            data_part[i++] = (byte)num_register;

            var r = await send_data_part_check_response_async(data_part, i);
            if (r != 0)
            {
                return new Tuple<int, byte[]>(-3, null);
            }
            var target_handle = twlS01lcHandles.FirstOrDefault((q) => q.ID == id);
            if (target_handle == null)
            {
                return new Tuple<int, byte[]>(-4, null);
            }
            var holdRegisters = target_handle.HoldRegister;
            byte[] vals = new byte[num_register];

            for (int j = 0; j < num_register; j++)
            {
                vals[j] = holdRegisters[start_addr + j];
            }
            return new Tuple<int, byte[]>(0, vals);
        }

        /// <summary>
        /// Sends the first num_register bytes of vals after the 5-byte header, so vals must hold at
        /// least that many. Returns -1 if closed, -2 if out of range, -3 if no reply or a nonzero
        /// result code. The handle's HoldRegister copy is not updated.
        /// </summary>
        public async Task<int> PresetHoldRegister(byte id, byte start_addr, byte num_register, byte[] vals)
        {
            if (!IsOpen)
            {
                return -1;
            }

            if (start_addr + num_register > Constants.HoldRegisterContents.Length)
            {
                return -2;
            }

            int i = 0;

            data_part[i++] = id;
            data_part[i++] = get_new_response_id();
            data_part[i++] = (byte)MbCommandCode.PRESET_HOLD_REGISTER;
            data_part[i++] = start_addr;
            data_part[i++] = num_register;

            for (int j = 0; j < num_register; j++)
            {
                data_part[i++] = vals[j];
            }

            var r = await send_data_part_check_response_async(data_part, i);
            if (r != 0)
            {
                return -3;
            }
            return 0;
        }

        /// <summary>
        /// Same shape and return codes as PresetHoldRegister, for data registers. parse_data_part
        /// calls it without awaiting.
        /// </summary>
        public async Task<int> ForceDataRegister(byte id, byte start_addr, byte num_register, byte[] vals)
        {
            if (!IsOpen)
            {
                return -1;
            }

            if (start_addr + num_register > Constants.DataRegisterContents.Length)
            {
                return -2;
            }

            // Its own buffer: the receive thread calls this to answer a push while another command is being built.
            byte[] data_part = new byte[this.data_part.Length];
            int i = 0;

            data_part[i++] = id;
            data_part[i++] = get_new_response_id();
            data_part[i++] = (byte)MbCommandCode.FORCE_DATA_REGISTER;
            data_part[i++] = start_addr;
            data_part[i++] = num_register;

            for (int j = 0; j < num_register; j++)
            {
                data_part[i++] = vals[j];
            }

            var r = await send_data_part_check_response_async(data_part, i);
            if (r != 0)
            {
                return -3;
            }
            return 0;
        }

        /// <summary>
        /// Broadcasts a search and collects the children that reply during the wait. No reply slot
        /// is registered, so children are found only through parse_data_part creating handles. The
        /// packet is written num_retry + 1 times, each followed by span_retry ms; span 200 with 2
        /// retries waits 600 ms. Returns (0, null) when nobody replied and (-1, null) if closed;
        /// the list is cleared even then.
        /// </summary>
        public async Task<Tuple<int, List<byte>>> SearchChildUnitAsync(int span_retry, int num_retry)
        {
            lock (lockTwlS01lcHandles)
            {
                twlS01lcHandles.Clear();
            }
            List<byte> ids = null;

            if (!IsOpen)
            {
                return new Tuple<int, List<byte>>(-1, null);
            }

            var response_id = get_new_response_id();
            var data_part = new byte[5];
            // send_data_part_check_response_async also treats ID 0x78 as a destination that sends
            // no reply.
            data_part[0] = 0x78; //ID=0x78ÇÕÉuÉçÅ[ÉhÉLÉÉÉXÉgå`éÆ
            data_part[1] = response_id;
            data_part[2] = 0x01; // packet version
            data_part[3] = 0x00; // sid of destination
            data_part[4] = 0x01; // protocol ID

            // Turns the retry count into a total number of sends.
            num_retry++;
            for (int i = 0; i < num_retry; i++)
            {
                send_data(data_part, data_part.Length);
                await Task.Delay(span_retry);
            }
            lock (lockTwlS01lcHandles)
            {
                if (twlS01lcHandles.Count > 0)
                {
                    ids = new List<byte>();
                    foreach (var h in twlS01lcHandles)
                    {
                        ids.Add(h.ID);
                    }
                }
            }
            return new Tuple<int, List<byte>>(0, ids);
        }

        /// <summary>
        /// Ticks elapsed since start mark index was set. A start mark above the counter is taken as
        /// a wrap past int.MaxValue.
        /// </summary>
        private int get_elapsed_time_10ms(int index)
        {
            if (start_cnt_10ms[index] <= cnt_10ms)
            {
                return cnt_10ms - start_cnt_10ms[index];
            }
            else
            {
                return (int.MaxValue - start_cnt_10ms[index]) + cnt_10ms;
            }
        }

        private void reset_countup_10ms(int index)
        {
            start_cnt_10ms[index] = cnt_10ms;
        }

        /// <summary>
        /// Frames the data part once. For ID 0x78 it only writes num_retry times, waiting
        /// rcv_time_out between writes, and returns 0. Otherwise it registers the reply slot,
        /// writes, and polls every span_rcv_check ms up to rcv_time_out per attempt until the
        /// receive thread sets Result. Returns 0 on success, -1 if closed or with no reply after
        /// every attempt, and -2 if the child answered with a nonzero result code.
        /// </summary>
        private async Task<int> send_data_part_check_response_async(byte[] data_part, int size_data_part)
        {
            lock (lockserial)
            {
                if (!serialPort.IsOpen)
                {
                    return -1;
                }
            }

            var send_packet = TweliteCommand.generate_packet(data_part, size_data_part);
            byte id = data_part[0];
            byte responseId = data_part[1];

            if (id == 0x78)
            {
                for (int i = 0; i < num_retry; i++)
                {
                    lock (lockserial)
                    {
                        serialPort.Write(send_packet, 0, send_packet.Length);
                    }
                    await Task.Delay(rcv_time_out);
                }
                return 0;
            }
            // Registered before the first write so a quick reply finds the slot; a reply with no
            // slot leaves nothing for the poll to see.
            register_response(id, responseId);

            // Local copy: fields are read under lockResponse and tested outside it.
            Response r = new Response();

            for (int i = 0; i < num_retry; i++)
            {
                // A closed port uses up the attempt without writing.
                if (!serialPort.IsOpen)
                    continue;

                lock (lockserial)
                {
                    serialPort.Write(send_packet, 0, send_packet.Length);
                }
                int num_rcv_check = rcv_time_out / span_rcv_check;

                for (int j = 0; j < num_rcv_check; j++)
                {
                    await Task.Delay(span_rcv_check);

                    lock (lockResponse)
                    {
                        // Result stays true until register_response resets this pair, which
                        // happens when response IDs wrap back to it.
                        var response = responses.Where(q => q.ID == id && q.ResponseID == responseId).FirstOrDefault();
                        if (response != null)
                        {
                            r.Result = response.Result;
                            r.RetCode = response.RetCode;
                        }
                    }
                    if (r.Result)
                    {
                        break;
                    }
                }
                if (r.Result)
                {
                    break;
                }
            }

            if (!r.Result)
            {
                return -1;
            }
            if (r.RetCode != 0)
            {
                return -2;
            }

            return 0;
        }

        /// <summary>
        /// Reuses an existing entry for the pair and clears its Result, so a reply from 128
        /// commands earlier is not taken as the answer to this one.
        /// </summary>
        private void register_response(byte id, byte responseId)
        {
            lock (lockResponse)
            {
                var res = responses.Where(q => q.ID == id && q.ResponseID == responseId).FirstOrDefault();
                if (res == null)
                {
                    res = new Response();
                    res.ID = id;
                    res.ResponseID = responseId;
                    responses.Add(res);
                }
                else
                {
                    res.Result = false;
                }
            }
        }

        /// <summary>
        /// Blocking form of sendDataToParentReceiveResponseAsync. It checks the ack before each
        /// Thread.Sleep, so an ack already counted is seen without waiting.
        /// </summary>
        private int sendDataToParentReceiveResponse(byte[] data_part, int size_data_part)
        {
            if (!serialPort.IsOpen)
                return -1;

            // Bytes 1 and 2 of the data part form the key that the parent's echo is matched on.
            byte code1 = data_part[1];
            byte code2 = 0x00;
            if (data_part.Length > 2)
            {
                code2 = data_part[2];
            }
            var packet = TweliteCommand.generate_packet(data_part, size_data_part);
            bool success = false;
            var ack = ackParents?.FirstOrDefault((p) => p.code1 == code1 && p.code2 == code2);
            if (ack == null)
            {
                ack = new AckParent();
                ack.code1 = code1;
                ack.code2 = code2;
                lock (lockResponse)
                {
                    ackParents.Add(ack);
                }
            }
            // Zeroed before writing so only acks arriving from now on count. The AckParent is
            // shared by every call with the same pair.
            ack.nAck = 0;

            for (int j = 0; j < num_retry; j++)
            {
                lock (lockserial)
                {
                    serialPort.Write(packet, 0, packet.Length);
                }

                for (int i = 0; i < rcv_time_out / span_rcv_check; i++)
                {
                    ack = ackParents?.FirstOrDefault((p) => p.code1 == code1 && p.code2 == code2);
                    if (ack?.nAck > 0)
                    {
                        success = true;
                        break;
                    }
                    if (success)
                    {
                        break;
                    }
                    Thread.Sleep(span_rcv_check);
                }
            }

            return success ? 0 : -1;
        }

        /// <summary>
        /// Data parts starting with 0xDB come from the parent; anything else is a child reply
        /// passed to parse_data_part. For parent messages, ack counting runs first, then 0xA1
        /// (write status), DBCMD_GET (setting values) or 0xF1 (SID information) is handled.
        /// parse_packet ignores the return value.
        /// </summary>
        private int processing_data_part(byte[] data_part, int len_data_part)
        {
            int i = 0;

            if (data_part[i] == 0xdb)
            {
                i++;

                lock (lockResponse)
                { // Å´Å´Å´çƒè∏èàóù
                    // Matches the echoed bytes at i and i + 1 against each pending command's code1
                    // and code2.
                    var ack = ackParents.FirstOrDefault((p) => p.code1 == data_part[i] && p.code2 == data_part[i + 1]);
                    if (ack != null)
                    {
                        ack.nAck++;
                    }

                    // A GET reply also credits every pending DBCMD_SETTING command, so a set
                    // counts as acknowledged whenever the parent answers a get.
                    if (data_part[i] == TweliteCommand.DBCMD_GET)
                    {
                        foreach (var a in ackParents)
                        {
                            if (a.code1 == TweliteCommand.DBCMD_SETTING)
                            {
                                a.nAck++;
                            }
                        }
                    }
                }

                // Returns 0 when the status byte is 1 and -1 for any other value.
                if (data_part[i] == 0xa1)
                {
                    i++;
                    var response_id = data_part[i++];
                    var write_status = data_part[i++];

                    if (write_status == 1)
                    {
                        return 0;
                    }
                    else
                    {
                        return -1;
                    }
                }
                else if (data_part[i] == TweliteCommand.DBCMD_GET)
                {
                    i++;
                    // 0xFF here marks a failed get; the fields are left unchanged.
                    if (data_part[i] == 0xff)
                    {
                        return -2;
                    }

                    var kindOfresponse = data_part[i++];
                    switch (kindOfresponse)
                    {
                        // Four bytes, big-endian: 12 34 56 78 gives 0x12345678.
                        case TweliteCommand.DBCMD_SETTING_TYPE_APPID:
                            {
                                uint appId = 0;
                                for (int j = 0; j < 4; j++)
                                {
                                    appId <<= 8;
                                    appId |= data_part[i++];
                                }
                                AppIDParent = appId;
                            }
                            break;
                        // Reverses SetChannelOfParentDevice. Channel 1 is three bits at 0x3800,
                        // and each later channel shifts them one place; flag 0x7000 gives channel
                        // 2. If there is no exact match within 14 shifts, ch ends at 15.
                        case TweliteCommand.DBCMD_SETTING_TYPE_CH:
                            {
                                uint flag = 0;
                                for (int j = 0; j < 4; j++)
                                {
                                    flag <<= 8;
                                    flag |= data_part[i++];
                                }
                                uint mask = 0x00003800;
                                byte ch = 1;

                                for (int j = 0; j < 14; j++)
                                {
                                    if (mask == flag)
                                    {
                                        break;
                                    }
                                    mask <<= 1;
                                    ch++;
                                }
                                ChParent = ch;
                            }
                            break;
                    }
                    return 0;
                }
                else if (data_part[i] == 0xf1)
                {
                    // Three 4-byte big-endian fields and a type byte; only the lower field is
                    // kept, and the rest are read only to step past them.
                    i++;

                    { // SIDüFÇ‡Ç¡ÇƒÇ®Ç≠

                        int SIDMiddle = 0;
                        int SIDUpper = 0;
                        byte SIDType = 0;
                        int SIDLower = 0;

                        for (int j = 0; j < 4; j++)
                        {
                            SIDMiddle <<= 8;
                            SIDMiddle |= data_part[i++];
                        }
                        for (int j = 0; j < 4; j++)
                        {
                            SIDUpper <<= 8;
                            SIDUpper |= data_part[i++];
                        }
                        SIDType = data_part[i++];
                        for (int j = 0; j < 4; j++)
                        {
                            SIDLower <<= 8;
                            SIDLower |= data_part[i++];
                        }
                        SIDParent = SIDLower;

                        byte RSSI_MID = data_part[i++];
                        byte IsPsmN = data_part[i++];
                    }
                    return 0;
                }
            }
            else
            {
                parse_data_part(data_part);
            }

            return 0;
        }

        /// <summary>
        /// Child reply layout: ID, packet type, response ID, 4-byte serial, 4-byte logical ID, LQI,
        /// 2-byte pulse count, result code, then command code and payload. IDs outside 1..99 are
        /// dropped. The matching reply slot is marked first; then, on result 0, the handle is
        /// created or updated, the event is raised and the payload is dispatched.
        /// </summary>
        private void parse_data_part(byte[] data_part)
        {
            int i = 0;

            byte id = data_part[i++];

            if (id < 1 || 99 < id)
                return;

            byte packet_type = data_part[i++];
            byte response_id = data_part[i++];
            byte[] serial_no = new byte[] { data_part[i++], data_part[i++], data_part[i++], data_part[i++] };
            byte[] logic_id = new byte[] { data_part[i++], data_part[i++], data_part[i++], data_part[i++] };
            byte LQI = data_part[i++];
            int dcf_pulse = data_part[i++]; dcf_pulse <<= 8;
            dcf_pulse |= data_part[i++];
            byte result_code = data_part[i++];

            lock (lockResponse)
            {
                var response = responses.FirstOrDefault((p) =>
                {
                    var ret = p.ID == id && p.ResponseID == response_id;
                    return ret;
                });

                if (response != null)
                {
                    response.Result = true;
                    response.RetCode = result_code;
                }
            }

            // The waiting sender sees RetCode and returns -2. No handle is created and the payload
            // is not read.
            if (result_code != 0)
            {
                return;
            }

            byte command_code = data_part[i++];

            lock (lockTwlS01lcHandles)
            {
                var twlS01Lc = twlS01lcHandles.Where((p) => p.ID == id).FirstOrDefault();
                if (twlS01Lc == null)
                {
                    twlS01Lc = new TwlS01lcHandle();
                    twlS01Lc.ID = id;
                    twlS01lcHandles.Add(twlS01Lc);
                }
                twlS01Lc.LQI = LQI;

                if (OnDataArrivedFromChildUnit != null)
                {
                    DataArrivedFromChildUnitEventArgs args = new DataArrivedFromChildUnitEventArgs();
                    args.ID = id;
                    args.LQI = LQI;
                    OnDataArrivedFromChildUnit(args);
                }

                switch (command_code)
                {
                    case (byte)MbCommandCode.READ_DATA_REGISTER:
                        {
                            byte start_addr = data_part[i++];
                            byte num_resister = data_part[i++];

                            // An unsolicited buffer push. Each entry is 8 bytes: one skipped byte,
                            // a 4-byte big-endian seconds count and a 3-byte signed AD value, so
                            // 24 registers give 3 entries.
                            if (start_addr == Constants.DATA_REGISTER_ADDR.TIME_STAMPED_AD_VALS)
                            {
                                int numBuffer = num_resister / 8;

                                MeasurementResponse res = new MeasurementResponse();
                                res.Response = 0x01;
                                res.ResponseID = response_id;
                                if (twlS01Lc.ReserveNextEnterRemote)
                                {
                                    res.NextEnterRemote = 0x01;
                                }
                                else
                                {
                                    res.NextEnterRemote = 0x00;
                                }
                                if (twlS01Lc.ReserveStopLowRateMeasurement)
                                {
                                    res.NextStop = 0x01;
                                }
                                else
                                {
                                    res.NextStop = 0x00;
                                }

                                // Answers the push with the reservation flags. The task is not
                                // awaited, so parsing and the event go ahead while it waits for
                                // its own reply.
                                var task = this.ForceDataRegister(id, Constants.DATA_REGISTER_ADDR.MEASUMRENT_RESPONSE, Constants.LEN_DATA_REGISTER_CONTENT.MEASUREMENT_RESPONSE, new byte[] { 0x01, res.ResponseID, res.NextEnterRemote, res.NextStop });

                                List<TimeStampedADVal> timeStampedADVals = new List<TimeStampedADVal>();

                                for (uint j = 0; j < numBuffer; j++)
                                {
                                    uint resYear2 = data_part[i++];
                                    uint resYear1 = data_part[i++];
                                    resYear1 <<= 8;
                                    resYear1 |= data_part[i++];
                                    resYear1 <<= 8;
                                    resYear1 |= data_part[i++];
                                    resYear1 <<= 8;
                                    resYear1 |= data_part[i++];
                                    DateTime resTimeStamp = date0.AddSeconds(resYear1);

                                    int val = data_part[i++];
                                    val <<= 8;
                                    val |= data_part[i++];
                                    val <<= 8;
                                    val |= data_part[i++];

                                    // Sign-extends 24-bit two's complement: 0xFFFFFE (16777214)
                                    // inverts to 1, adds 1 to make 2, and becomes -2.
                                    if (val > 8388607)
                                    {
                                        val = 16777215 & ~val;
                                        val += 1;
                                        val *= -1;
                                    }

                                    TimeStampedADVal timeStampedADVal = new TimeStampedADVal();
                                    timeStampedADVal.Dt = resTimeStamp;
                                    timeStampedADVal.ADVal = val;
                                    timeStampedADVals.Add(timeStampedADVal);
                                }
                                if (OnADValBufferDataArrived != null)
                                {
                                    ADValBufferDataRecievedEventArgs args = new ADValBufferDataRecievedEventArgs();
                                    args.ID = id;
                                    args.TimeStampedADVals = timeStampedADVals;
                                    OnADValBufferDataArrived(args);
                                }
                            }
                            else
                            {
                                //response to command ReadDataRegister
                                var dataRegisterContents = twlS01Lc.DataRegister;
                                // A reply whose range does not fit the handle's array is ignored.
                                if (start_addr + num_resister <= dataRegisterContents.Length)
                                {
                                    for (byte j = 0; j < num_resister; j++)
                                    {
                                        dataRegisterContents[start_addr + j] = data_part[i++];
                                    }
                                }
                            }
                        }
                        break;
                    case (byte)MbCommandCode.READ_HOLD_REGISTER:
                        {
                            byte start_addr = data_part[i++];
                            byte num_registers = data_part[i++];

                            //response to command ReadHoldRegister
                            if (start_addr + num_registers <= twlS01Lc.HoldRegister.Length)
                            {
                                for (int j = 0; j < num_registers; j++)
                                {
                                    twlS01Lc.HoldRegister[start_addr + j] = data_part[i++];
                                }
                            }
                        }
                        break;
                    case (byte)MbCommandCode.PRESET_HOLD_REGISTER:
                        {
                            //response to command PresetHoldRegister

                            //empty body
                        }
                        break;
                    case (byte)MbCommandCode.FORCE_DATA_REGISTER:
                        {
                            //response to command ForceDataRegister

                            //empty body
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Scales a raw AD value by the hold-register calibration floats, which BitConverter reads
        /// in machine byte order. With zero 100, neg3 -2900 and pos3 3100, span is 6000 and 1100
        /// gives (1000 × 6) / 6000 = 1.0. A zero span returns the raw value, and a handle for id
        /// must exist.
        /// </summary>
        private float ad2mvperV(byte id, int ad_val)
        {
            var twlS01Lc = twlS01lcHandles.Where((q) => q.ID == id).FirstOrDefault();
            var holdRegisterContents = twlS01Lc.HoldRegister;

            float zero = BitConverter.ToSingle(holdRegisterContents, Constants.HOLD_REGISTER_ADDR.RAW_DATA_ZERO);

            float neg3 = BitConverter.ToSingle(holdRegisterContents, Constants.HOLD_REGISTER_ADDR.RAW_DATA_NEG3);
            float pos3 = BitConverter.ToSingle(holdRegisterContents, Constants.HOLD_REGISTER_ADDR.RAW_DATA_POS);
            float span = pos3 - neg3;

            if (span == 0)
            {
                return ad_val;
            }

            return ((ad_val - zero) * 6.0f) / span;
        }

        /// <summary>
        /// Frames data_part.Length bytes and writes them once without waiting for a reply, then
        /// restarts tick slot 0.
        /// </summary>
        private void send_data(byte[] data_part, int size_data_part)
        {
            byte[] packet = TweliteCommand.generate_packet(data_part, data_part.Length);
            if (!serialPort.IsOpen)
                return;
            lock (lockserial)
            {
                serialPort.Write(packet, 0, packet.Length);
            }
            reset_countup_10ms(0);
        }

        /// <summary>
        /// The first length byte must have its top bit set; the length is (first &amp; 0x7F)
        /// &lt;&lt; 8 | second, so 0x80 0x14 gives 20. The data part is followed by an XOR checksum
        /// and a 0x04 footer. Frames failing any check are dropped without notice.
        /// </summary>
        private void parse_packet(byte data)
        {
            switch (stat_parse_msg)
            {
                case STAT_PARSE_MSG_HEAD.WAIT_HEADER_H:
                    if (data == 0xa5)
                    {
                        stat_parse_msg = STAT_PARSE_MSG_HEAD.WAIT_HEADER_L;
                    }
                    break;
                case STAT_PARSE_MSG_HEAD.WAIT_HEADER_L:
                    if (data == 0x5a)
                    {
                        stat_parse_msg = STAT_PARSE_MSG_HEAD.WAIT_PACK_LEN_H;
                    }
                    else
                    {
                        stat_parse_msg = STAT_PARSE_MSG_HEAD.WAIT_HEADER_H;
                    }
                    break;
                case STAT_PARSE_MSG_HEAD.WAIT_PACK_LEN_H:
                    if ((data & 0x80) == 0x80)
                    {
                        len_data_part = (~0x80 & data) << 8;
                        stat_parse_msg = STAT_PARSE_MSG_HEAD.WAIT_PACK_LEN_L;
                    }
                    else
                    {
                        stat_parse_msg = STAT_PARSE_MSG_HEAD.WAIT_HEADER_H;
                    }
                    break;
                case STAT_PARSE_MSG_HEAD.WAIT_PACK_LEN_L:
                    len_data_part |= data;
                    cnt_data_part = 0;
                    if (len_data_part == 0 || len_data_part > rcv_data_part.Length)
                    {
                        stat_parse_msg = STAT_PARSE_MSG_HEAD.WAIT_HEADER_H;
                    }
                    else
                    {
                        stat_parse_msg = STAT_PARSE_MSG_HEAD.WAIT_DATA_PART;
                    }
                    break;
                case STAT_PARSE_MSG_HEAD.WAIT_DATA_PART:
                    rcv_data_part[cnt_data_part] = data;
                    cnt_data_part++;
                    if (cnt_data_part >= len_data_part)
                    {
                        stat_parse_msg = STAT_PARSE_MSG_HEAD.WAIT_CHECKSUM;
                    }
                    break;
                case STAT_PARSE_MSG_HEAD.WAIT_CHECKSUM:
                    if (check_sum(rcv_data_part, cnt_data_part, data))
                    {
                        stat_parse_msg = STAT_PARSE_MSG_HEAD.WAIT_FOOTER;
                    }
                    else
                    {
                        stat_parse_msg = STAT_PARSE_MSG_HEAD.WAIT_HEADER_H;
                    }
                    break;
                case STAT_PARSE_MSG_HEAD.WAIT_FOOTER:
                    if (data == 0x04)
                    {
                        processing_data_part(rcv_data_part, len_data_part);
                    }
                    else
                    {

                    }
                    stat_parse_msg = STAT_PARSE_MSG_HEAD.WAIT_HEADER_H;
                    break;
                default:
                    stat_parse_msg = STAT_PARSE_MSG_HEAD.WAIT_HEADER_H;
                    break;
            }
        }

        /// <summary>
        /// XOR of the first len bytes: 01 02 03 gives 00. len is always at least 1 because
        /// parse_packet rejects zero lengths.
        /// </summary>
        private bool check_sum(byte[] data, int len, byte check)
        {
            byte sum = data[0];
            for (int i = 1; i < len; i++)
            {
                sum ^= data[i];
            }
            return sum == check;
        }

        /// <summary>
        /// Accepts channels 1..14, otherwise returns -1. Sends 0b111 shifted left by 10 + ch, so
        /// channel 3 becomes 0xE000, and returns 0 once the parent acks and -1 otherwise.
        /// </summary>
        public async Task<int> SetChannelOfParentDevice(int ch)
        {
            uint ch_mask = 0b00000111;
            if (ch < 1 || 14 < ch)
            {
                return -1;
            }
            var data_part = TweliteCommand.setting_command(TweliteCommand.DBCMD_SETTING, TweliteCommand.DBCMD_SETTING_TYPE_CH, (ch_mask << (11 + (ch - 1))));
            return await sendDataToParentReceiveResponseAsync(data_part);
        }

        /// <summary>
        /// async void: the caller gets control back at the await, so the 200 ms delay does not hold
        /// it up. The command is written once and no ack is awaited.
        /// </summary>
        public async void SaveRebootParentDevice()
        {
            var data_part = TweliteCommand.setting_command(TweliteCommand.DBCMD_SAVERST, 0, 0);
            genTwePacket_sendPacket(data_part);
            await Task.Delay(200);
        }

        /// <summary>
        /// Same as SaveRebootParentDevice with the plain reset command.
        /// </summary>
        public async void RebootParentDevice()
        {
            var data_part = TweliteCommand.setting_command(TweliteCommand.DBCMD_RST, 0, 0);
            genTwePacket_sendPacket(data_part);
            await Task.Delay(200);
        }

        /// <summary>
        /// Sets channel 1 and a fixed app ID, waits 100 ms, then saves and reboots. The results of
        /// both set calls are discarded.
        /// </summary>
        public async void ResetRebootParentDevice()
        {
            var r = await SetChannelOfParentDevice(1);
            r = await SetAppIdOfParentDevice(0x05a895f1);
            await Task.Delay(100);
            SaveRebootParentDevice();
        }

        /// <summary>
        /// Sends the full 32-bit ID in one setting command and returns 0 once the parent acks,
        /// otherwise -1.
        /// </summary>
        public async Task<int> SetAppIdOfParentDevice(uint appID)
        {
            var lower = (UInt16)(appID & 0xffff);
            var upper = (UInt16)(appID >> 16);
            if ((lower < 1) && (0x7fff < lower))
            {
                return -1;
            }
            if ((upper < 1) && (0x7fff < upper))
            {
                return -1;
            }
            var data_part = TweliteCommand.setting_command(TweliteCommand.DBCMD_SETTING, TweliteCommand.DBCMD_SETTING_TYPE_APPID, appID);
            return await sendDataToParentReceiveResponseAsync(data_part);
        }

        /// <summary>
        /// Awaits before each poll, so the first check comes span_rcv_check ms after the write.
        /// Returns -1 if closed or after num_retry × rcv_time_out ms without an ack.
        /// </summary>
        private async Task<int> sendDataToParentReceiveResponseAsync(byte[] data_part)
        {
            if (!IsOpen)
                return -1;

            byte code1 = data_part[1];
            byte code2 = 0x00;
            if (data_part.Length > 2)
            {
                code2 = data_part[2];
            }
            var packet = TweliteCommand.generate_packet(data_part, data_part.Length);
            bool success = false;
            var ack = ackParents?.FirstOrDefault((p) => p.code1 == code1 && p.code2 == code2);
            if (ack == null)
            {
                ack = new AckParent();
                ack.code1 = code1;
                ack.code2 = code2;
                lock (lockResponse)
                {
                    ackParents.Add(ack);
                }
            }
            ack.nAck = 0;

            for (int j = 0; j < num_retry; j++)
            {
                lock (lockserial)
                {
                    serialPort.Write(packet, 0, packet.Length);
                }

                for (int i = 0; i < rcv_time_out / span_rcv_check; i++)
                {
                    await Task.Delay(span_rcv_check);

                    ack = ackParents?.FirstOrDefault((p) => p.code1 == code1 && p.code2 == code2);
                    if (ack?.nAck > 0)
                    {
                        success = true;
                        break;
                    }
                }
                if (success)
                {
                    break;
                }
            }

            return (success ? 0 : -1);
        }

        /// <summary>
        /// ChParent is returned whatever the result, so it reflects this request only when the
        /// first item is 0.
        /// </summary>
        public async Task<Tuple<int, byte>> GetChannelOfParentDevice()
        {
            var data_part = TweliteCommand.setting_command(TweliteCommand.DBCMD_GET, TweliteCommand.DBCMD_SETTING_TYPE_CH, 0);
            int ret = await sendDataToParentReceiveResponseAsync(data_part);
            return new Tuple<int, byte>(ret, ChParent);
        }

        /// <summary>
        /// Like GetChannelOfParentDevice, returning AppIDParent.
        /// </summary>
        public async Task<Tuple<int, uint>> GetAppIdOfParentDevice()
        {
            var data_part = TweliteCommand.setting_command(TweliteCommand.DBCMD_GET, TweliteCommand.DBCMD_SETTING_TYPE_APPID, 0);
            int ret = await sendDataToParentReceiveResponseAsync(data_part);
            return new Tuple<int, uint>(ret, AppIDParent);

        }

        /// <summary>
        /// Value from the latest 0xF1 parent message, or 0 if none has arrived.
        /// </summary>
        public int GetSidOfParentDevice()
        {
            return SIDParent;
        }

        /// <summary>
        /// Frames and writes once with no ack; it does nothing if the port is closed.
        /// </summary>
        public void genTwePacket_sendPacket(byte[] data_part)
        {

            if (!serialPort.IsOpen)
                return;
            var packet = TweliteCommand.generate_packet(data_part, data_part.Length);
            lock (lockserial)
            {
                serialPort.Write(packet, 0, packet.Length);
            }
        }
    }
}
