/*
 * Shows a live log of connection traffic in a grid and can decode a chosen packet as either an
 * SPBus or an M4 frame. Other threads hand events to AddEvent, which queues them under a lock;
 * timer_Tick drains that queue on the UI thread and turns the events into rows of eventsTable,
 * which is bound to the grid. Consecutive RX chunks of the same type and address are merged into
 * one pending row through LogRx and flushRxAcc. That row is written when another kind of event
 * arrives or when reception has been idle for more than 300 ms. Clicking the decode button parses
 * the row's hex text back into bytes, then detectProtocol picks describePacket6 or describePacket4
 * to build the report.
 */
using Galsanor.Comms.Connections;
using Galsanor.Comms.Protocols;
using Galsanor.Comms.Protocols.M4;
using Galsanor.Comms.Protocols.SPBus;
using Galsanor.Meters;
using Galsanor.Utils;
using Galsanor.WinUtils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Galsanor.Comms.Win
{
    public partial class MonitorForm : Form
    {
        /// <summary>
        /// Backing store for the grid; every row holds the event object and the text already
        /// formatted for display.
        /// </summary>
        private DataTable eventsTable = new DataTable();

        /// <summary>
        /// Keeps the event object itself so that colouring, row height and decoding can reach it;
        /// no grid column is bound to it.
        /// </summary>
        private DataColumn tcEventObj;
        private DataColumn tcTimestamp;
        private DataColumn tcDelta;
        private DataColumn tcAddr;
        private DataColumn tcEventText;
        private DataColumn tcDataLen;
        private DataColumn tcExtra;

        /// <summary>
        /// lastHex, lastTxt and lastData accumulate the current run of RX chunks until flushRxAcc
        /// writes it out as a single row.
        /// </summary>
        StringBuilder lastHex = new StringBuilder();
        StringBuilder lastTxt = new StringBuilder();
        List<byte> lastData = new List<byte>();

        /// <summary>
        /// Foreground colour for each event type, used only for the event and info columns.
        /// </summary>
        static Dictionary<Connection.MonitorEventType, Color> eventColors;
        readonly int defaultRowHeight;
        /// <summary>
        /// A row never grows taller than this many text lines, however much data it holds.
        /// </summary>
        const int MAX_LINES_IN_ROW = 5;
        double dpiScalingFactor;
        /// <summary>
        /// Combo box entry that clears the address filter.
        /// </summary>
        const string ALL_ITEMS = "[все]";
        int lastScroll;
        /// <summary>
        /// Bytes shown per line: hex lines are DATA_WIDTH * 3 characters wide and text lines
        /// DATA_WIDTH characters. The same value also serves as the threshold below which bytes
        /// print as '.'.
        /// </summary>
        const int DATA_WIDTH = 32;
        /// <summary>
        /// Queue filled by AddEvent and drained by timer_Tick; both access it only while holding
        /// its lock.
        /// </summary>
        List<Connection.MonitorEvent> incomingEvents = new List<Connection.MonitorEvent>();
        /// <summary>
        /// The event that begins the pending RX run, or else the last event appended.
        /// </summary>
        Connection.MonitorEvent lastEvt;
        /// <summary>
        /// Time of the last RX chunk; DateTime.MinValue means no run is waiting for the idle flush.
        /// </summary>
        DateTime lastRxTime;

        public MonitorForm()
        {
            InitializeComponent();
            // Columns are added in the same order as the values passed to Rows.Add in AppendRow.
            // Their names match the DataPropertyName values of the grid columns, which is how the
            // binding finds them.
            tcEventObj = eventsTable.Columns.Add("evtType", typeof(Connection.MonitorEvent));
            tcTimestamp = eventsTable.Columns.Add("timestamp", typeof(DateTime));
            tcDelta = eventsTable.Columns.Add("deltaT", typeof(string));
            tcAddr = eventsTable.Columns.Add("address", typeof(string));
            tcEventText = eventsTable.Columns.Add("eventText", typeof(string));
            tcDataLen = eventsTable.Columns.Add("dataLen", typeof(string));
            tcExtra = eventsTable.Columns.Add("extraInfo", typeof(string));
            // Without this the grid would create extra columns of its own, including one for the
            // event object.
            dgv.AutoGenerateColumns = false;
            dgv.DataSource = eventsTable;


            // Wrapping lets the multi-line hex and text appear inside a row. Automatic row sizing
            // is off because updateRowHeight sets each height itself.
            colEvent.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            colInfo.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            colDataLength.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            dgv.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;

            dgv.Columns[colT.Index].DefaultCellStyle.Format = "HH:mm:ss.fff";
            dgv.AllowUserToAddRows = false;
            dgv.AllowUserToDeleteRows = false;

            // DPI scaling
            var g = CreateGraphics();
            // Scale relative to 96 DPI; at 144 DPI the factor is 1.5, so rows become 24 px high
            // and a 60 px column becomes 90 px.
            dpiScalingFactor = g.DpiX / 96d;
            g.Dispose();
            defaultRowHeight = (int)(16 * dpiScalingFactor);
            dgv.RowTemplate.Height = defaultRowHeight;
            foreach (DataGridViewColumn col in dgv.Columns)
            { col.Width = (int)(col.Width * dpiScalingFactor); }

            this.toolStrip1.ImageScalingSize = new Size((int)(16 * dpiScalingFactor), (int)(16 * dpiScalingFactor));
            this.toolStrip1.Height = (int)(25 * dpiScalingFactor);
        }

        private void dgv_CellToolTipTextNeeded(object sender, DataGridViewCellToolTipTextNeededEventArgs e)
        {
            // Rejects header cells (negative index) before the row lookup.
            if (e.RowIndex < 0 || e.RowIndex > dgv.Rows.Count)
                return;
            if (e.ColumnIndex == colEvent.Index || e.ColumnIndex == colInfo.Index)
            {
                var str = Convert.ToString(dgv.Rows[e.RowIndex].Cells[e.ColumnIndex].Value);
                // Long cells are cut to 1000 characters and followed by a notice that not all the
                // data is shown.
                if (str.Length > 1000)
                {
                    str = str.Substring(0, 1000);
                    str += "\r\n\r\n [показаны не все данные!]";
                }
                e.ToolTipText = str;
            }
            if (e.ColumnIndex == colBtn.Index)
            {
                e.ToolTipText = colBtn.ToolTipText;
            }
        }

        internal void ToFront()
        {
            Activate();
            BringToFront();
        }

        /// <summary>
        /// Runs on a System.Timers thread, so the flush is marshalled onto the UI thread, which
        /// owns the bound table.
        /// </summary>
        private void RxFlushTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            BeginInvoke(new Action(flushRxAcc));
        }

        private void comboBox1_DropDown(object sender, EventArgs e)
        {
            // Rebuilds the list each time it opens, so addresses of connections made since the
            // last opening appear; the HashSet drops duplicates.
            var conns = CommMonitor.GetConnections();
            HashSet<string> addrs = new HashSet<string>();
            for (int i = 0; i < conns.Length; i++)
            {
                if (!addrs.Contains(conns[i].address))
                    addrs.Add(conns[i].address);
            }
            filterComboBox.Items.Clear();
            filterComboBox.Items.Add(ALL_ITEMS);
            filterComboBox.Items.AddRange(addrs.ToArray());
        }

        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            var selFilter = "";
            if (!string.IsNullOrWhiteSpace(filterComboBox.Text)
                && filterComboBox.Text != ALL_ITEMS)
            {
                // Builds a DataView filter expression in which single quotes are doubled; for
                // example, an address O'K becomes address='O''K'. An empty string removes the
                // filter.
                selFilter = string.Format("address='{0}'", filterComboBox.Text.Replace("'", "''"));
            }
            (dgv.DataSource as DataTable).DefaultView.RowFilter = selFilter;
        }

        private void dgv_Scroll(object sender, ScrollEventArgs e)
        {
            // Scrolling upward turns off auto-scroll, so the next timer_Tick does not pull the
            // view back to the bottom.
            if (e.NewValue < lastScroll)
            {
                scrollToolStripButton.Checked = false;
            }
            lastScroll = e.NewValue;
        }

        private void AppendRow(Connection.MonitorEvent evt, string evtText, string info)
        {
            // The delta is taken from the last row of the whole table, not the filtered view; for
            // example, a gap of 0.25 s shows as "+0.250". The first row after a clear gets an
            // empty delta.
            var deltaStr = "";
            if (eventsTable.Rows.Count > 0)
            {
                var prev = eventsTable.Rows[eventsTable.Rows.Count - 1][tcEventObj] as Connection.MonitorEvent;
                if (prev != null)
                {
                    var prevTime = prev.timestamp;
                    deltaStr = "+" + (evt.timestamp - prevTime).TotalSeconds.ToString("F3");
                }
            }
            // When data is null the length cell becomes an empty string.
            eventsTable.Rows.Add(evt, evt.timestamp, deltaStr, evt.address,
                evtText, Convert.ToString(evt.data?.Length), info);
        }

        static MonitorForm()
        {
            eventColors = new Dictionary<Connection.MonitorEventType, Color>();
            eventColors.Add(Connection.MonitorEventType.EVT_RX, Color.Blue);
            eventColors.Add(Connection.MonitorEventType.EVT_TX, Color.DarkRed);
            eventColors.Add(Connection.MonitorEventType.EVT_ERROR, Color.Red);
            eventColors.Add(Connection.MonitorEventType.EVT_EXCEPTION, Color.Violet);
            eventColors.Add(Connection.MonitorEventType.EVT_MSG, Color.Green);
        }

        private void dgv_RowsAdded(object sender, DataGridViewRowsAddedEventArgs e)
        {
            for (int i = 0; i < e.RowCount; i++)
            {
                // Each new row gets its height from the size of its data, because automatic row
                // sizing is turned off.
                updateRowHeight(e.RowIndex + i);
            }
        }

        private void updateRowHeight(int rowIndex)
        {
            var row = dgv.Rows[rowIndex];
            // Rows whose event has no data keep the template height.
            var evt = (row.DataBoundItem as DataRowView)[tcEventObj.Ordinal] as Connection.MonitorEvent;
            if (evt == null || evt.data == null)
                return;
            // analyze how much data we have - how many rows need
            var visibleRows = (evt.data.Length + DATA_WIDTH - 1) / DATA_WIDTH;
            var maxRowHeight = MAX_LINES_IN_ROW * defaultRowHeight;
            row.Height = Math.Min(maxRowHeight, visibleRows * defaultRowHeight);
        }

        private string toLines(string str, int maxLineWidth)
        {
            // Inserts one line break per full width after the first. Each insert shifts later
            // positions by the newline length; for example, 10 characters at width 4 get breaks at
            // positions 4 and 10.
            var lines = (str.Length - 1) / maxLineWidth;
            var shift = 0;
            for (int i = 0; i < lines; i++)
            {
                str = str.Insert((i + 1) * maxLineWidth + shift, Environment.NewLine);
                shift += Environment.NewLine.Length;
            }
            return str;
        }

        #region data printing routines

        private string byteArrayToHex(byte[] b, int start, int len)
        {
            // BitConverter gives "0A-1B"; replacing the dashes gives "0A 1B", so every byte takes
            // three characters once a separator follows it.
            return BitConverter.ToString(b, start, len).Replace('-', ' ');
        }

        private string SplitToLines(string s, int lineLength)
        {
            StringBuilder sb = new StringBuilder(s);
            // The step includes the newline length because each insert moves the rest of the text
            // right. With 96-character lines, a 200-character string gets breaks at 96 and 194.
            for (int i = lineLength; i < sb.Length; i += Environment.NewLine.Length + lineLength)
            {
                sb.Insert(i, Environment.NewLine);
            }
            return sb.ToString();
        }

        private string byteArrayToText(byte[] b, int start, int len)
        {
            var bytes = new byte[len];
            for (int i = 0; i < len; i++)
            {
                // Bytes below 32 (the control codes) are shown as '.'. The rest are decoded with
                // code page 866.
                bytes[i] = (b[i] < DATA_WIDTH) ? (byte)'.' : b[i];
            }
            var result = System.Text.Encoding.GetEncoding(866).GetString(bytes);
            return result;
        }
        #endregion

        private void flushRxAcc()
        {
            // Nothing is written when no RX data is pending; the idle timestamp is still reset.
            if (lastEvt != null && lastHex.Length > 0)
            {
                var shex = SplitToLines(lastHex.ToString(), DATA_WIDTH * 3);
                var stxt = SplitToLines(lastTxt.ToString(), DATA_WIDTH);
                // The first event of the run receives the bytes of the whole run, so its length
                // cell and row height cover all of the merged chunks.
                lastEvt.data = lastData.ToArray();
                AppendRow(lastEvt, shex, stxt);
                lastHex.Clear();
                lastTxt.Clear();
                lastData.Clear();
            }
            // Stops the idle check in timer_Tick until the next RX chunk arrives.
            lastRxTime = DateTime.MinValue;
        }

        private void LogRx(Connection.MonitorEvent evt)
        {
            // Starts a new run when none is pending or when the type or address changes. The
            // earlier run is flushed first so that rows keep their arrival order.
            if (lastEvt == null || lastHex.Length == 0 || lastEvt.evtType != evt.evtType || lastEvt.address != evt.address)
            {
                flushRxAcc();
                lastEvt = evt;
            }
            lastData.AddRange(evt.data);
            lastHex.Append(byteArrayToHex(evt.data, 0, evt.data.Length));
            // The trailing space lets the next chunk's hex continue the same space-separated
            // sequence.
            lastHex.Append(" ");
            lastTxt.Append(byteArrayToText(evt.data, 0, evt.data.Length));
            lastRxTime = DateTime.Now;
        }

        internal void AddEvent(Connection.MonitorEvent evt)
        {
            // Only queues the event; all table and grid work happens later in timer_Tick on the UI
            // thread.
            lock (incomingEvents)
            {
                incomingEvents.Add(evt);
            }
        }

        private void dgv_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // The grid may ask for rows that the table or the filtered view no longer has, for
            // example right after a clear. Those requests are ignored.
            if (e.RowIndex > eventsTable.Rows.Count - 1)
            {
                return;
            }
            if (e.RowIndex >= eventsTable.DefaultView.Count)
                return;

            // Uses the DefaultView because grid row indexes follow the filtered, visible order.
            var dataRow = eventsTable.DefaultView[e.RowIndex];
            if (dataRow == null)
                return;
            if (e.ColumnIndex == colEvent.Index || e.ColumnIndex == colInfo.Index)
            {
                var evt = dataRow[tcEventObj.Ordinal] as Connection.MonitorEvent;
                if (evt == null)
                    return;
                Color col = Color.Black;
                eventColors.TryGetValue(evt.evtType, out col);
                e.CellStyle.ForeColor = col;
            }

        }

        private void timer_Tick(object sender, EventArgs e)
        {
            Connection.MonitorEvent[] events;
            lock (incomingEvents)
            {
                // Copies and clears the queue under the lock, so producers are blocked only for
                // that moment and not while rows are built.
                events = incomingEvents.ToArray();
                incomingEvents.Clear();
            }
            if (events.Length == 0)
            {
                // On a tick with no new events, a pending RX run is written once more than 300 ms
                // have passed since its last chunk.
                if (lastRxTime != DateTime.MinValue)
                {
                    var dt = DateTime.Now - lastRxTime;
                    if (dt.TotalMilliseconds > 300)
                        flushRxAcc();
                }
                return;
            }
            // Suspends table notifications while the batch is added; they resume at EndLoadData.
            eventsTable.BeginLoadData();
            foreach (var evt in events)
            {
                if (evt.evtType == Connection.MonitorEventType.EVT_RX)
                {
                    LogRx(evt);
                    continue;
                }
                // Any non-RX event first writes out the pending RX run, so the received data
                // appears above it.
                flushRxAcc();
                var evText = evt.info;
                string extraInfo = null;
                // TX rows show wrapped hex in the event column and text in the info column. Other
                // events show their info text and leave info empty.
                if (evt.evtType == Connection.MonitorEventType.EVT_TX)
                {
                    evText = SplitToLines(byteArrayToHex(evt.data, 0, evt.data.Length), DATA_WIDTH * 3);
                    extraInfo = SplitToLines(byteArrayToText(evt.data, 0, evt.data.Length), DATA_WIDTH);
                }
                AppendRow(evt, evText, extraInfo);
                lastEvt = evt;
            }
            eventsTable.EndLoadData();
            // Auto-scroll keeps the newest row in view while the button stays checked.
            if (scrollToolStripButton.Checked && dgv.RowCount > 0)
                dgv.FirstDisplayedScrollingRowIndex = dgv.RowCount - 1;
        }

        /// <summary>
        /// Packet direction: for responses, describePacket4 looks up legacy data lengths from the
        /// function code.
        /// </summary>
        enum FlowDir { Request, Response }

        private void dgv_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0)
                return;

            // The row index refers to the filtered view, so the event is read from the DefaultView
            // rather than from the table.
            var row = eventsTable.DefaultView[e.RowIndex];
            var evt = row[tcEventObj.Ordinal] as Connection.MonitorEvent;
            if (evt == null)
                return;
            if (e.ColumnIndex == colBtn.Index)
            {
                if (evt.evtType == Connection.MonitorEventType.EVT_RX
                    || evt.evtType == Connection.MonitorEventType.EVT_TX)
                {
                    // The report has three parts: the decoded description, the hex cell and the
                    // text cell.
                    var sbuf = "================================ Decode ===============================\r\n";
                    string title, desc;
                    interpretPacket(row, out title, out desc);
                    sbuf += title + "\r\n\r\n" + desc;
                    var sHex = dgv.Rows[e.RowIndex].Cells[colEvent.Index].Value as string;
                    sbuf += "\r\n================================= Hex =================================\r\n" + sHex + "\r\n";
                    var sTxt = dgv.Rows[e.RowIndex].Cells[colInfo.Index].Value as string;
                    sbuf += "\r\n================================= Text ================================\r\n" + sTxt + "\r\n\r\n";

                    NotepadHelper.ShowMessage(sbuf, Application.ProductName);
                }
            }
        }

        private void clearToolStripButton_Click(object sender, EventArgs e)
        {
            // Clears only the displayed rows. Events still queued are kept and appear on the next
            // tick, and a pending RX run is not dropped.
            lock (incomingEvents)
            {
                eventsTable.Clear();
            }
        }

        #region protoanalyze routines

        private BusProtocolType? detectProtocol(byte[] rawPkt)
        {
            // Shorter buffers are never classified.
            if (rawPkt.Length < 6)
                return null;
            // An SPBus frame needs DLE SOH, then DLE US two or four bytes after it, and DLE STX
            // before DLE ETX, both after SOH.
            var sohPos = SPBusPacket.FindMarker(rawPkt, 0, rawPkt.Length, 0x10, 0x01);
            if (sohPos >= 0)
            {
                var usPos = SPBusPacket.FindMarker(rawPkt, 0, rawPkt.Length, 0x10, 0x1F);

                var stxPos = SPBusPacket.FindMarker(rawPkt, 0, rawPkt.Length, 0x10, 0x02);
                var etxPos = SPBusPacket.FindMarker(rawPkt, 0, rawPkt.Length, 0x10, 0x03);


                if (sohPos >= 0 && usPos > 0)
                {
                    if ((usPos - sohPos) == 2 ||
                        (usPos - sohPos) == 4)
                    {
                        if (stxPos > 0 && etxPos > 0 &&
                            sohPos < stxPos && stxPos < etxPos)
                        {
                            return BusProtocolType.SPBus;
                        }
                    }
                }
            }

            // An extended M4 frame begins with 0x10 and has the Extended opcode in byte 2. Its
            // length must match: 1 + 2 + 4 + payload + 2, so a payload of 3 gives 12 bytes.
            if (rawPkt[0] == 0x10 && rawPkt[2] == (int)M4Opcode.Extended)
            {
                // Payload length is little-endian in bytes 5 (low) and 6 (high).
                var plLen = (rawPkt[6] << 8) | rawPkt[5];
                if (1 + 2 + 4 + plLen + 2 == rawPkt.Length)
                    return BusProtocolType.GalsanorM4;
            }
            // Fallback: a buffer starting with 0x10 that contains the End opcode byte anywhere is
            // treated as M4.
            if (rawPkt[0] == 0x10 && rawPkt.Contains((byte)M4Opcode.End))
                return BusProtocolType.GalsanorM4;
            return null;
        }

        private void describePacket4(FlowDir fDir, byte[] buf, out string title, out string desc)
        {
            StringBuilder sb = new StringBuilder();
            M4Packet pkt = new M4Packet();
            title = "--- протокол M4 ---";
            // The buffer may hold several packets in a row. Each pass decodes one from offset i;
            // the loop step of 2 then moves past the check bytes that i is left pointing at.
            for (int i = 0; i < buf.Length; i = i + 2)
            {
                int index = i + 0;
                // Byte i is the start byte; NT and the function code follow it.
                pkt.NT = buf[1 + index];
                pkt.FunctionCode = (M4Opcode)buf[2 + index];
                if (pkt.FunctionCode == M4Opcode.Extended)
                {
                    // packet is extended format
                    sb.AppendLine("=== пакет M4 ext (0x90) ===");
                    pkt.Extended = true;
                    pkt.ID = buf[3 + index];
                    pkt.Attributes = buf[4 + index];
                    // The stated length counts the function code at offset 7, so the data is one
                    // byte shorter and begins at offset 8.
                    var plength = (buf[6 + index] << 8) | buf[5 + index];
                    pkt.FunctionCode = (M4Opcode)buf[7 + index];
                    pkt.Data = new byte[plength - 1];
                    Array.Copy(buf, 8 + index, pkt.Data, 0, plength - 1);

                    // After the 8 header bytes and the data are added, i points at the two CRC
                    // bytes.
                    i += 8;
                }
                else
                {
                    // packet is legacy format
                    sb.AppendLine("=== пакет M4 legacy ===");
                    int? plength = null;
                    if (fDir == FlowDir.Response)
                        plength = M4Protocol.GetLegacyResponseDataLen(pkt.FunctionCode);
                    if (!plength.HasValue)
                    {
                        // Without a known response length the whole buffer is assumed to be one
                        // packet: 3 header bytes, data and 2 trailing bytes. A 12-byte buffer
                        // therefore gives 7 data bytes.
                        plength = buf.Length - 5;
                        if (plength > 64)
                        {
                            title = "decode failure";
                            desc = "unrecognized L4 data (too long)";
                            return;
                        }
                    }
                    pkt.Data = new byte[plength.Value];
                    Array.Copy(buf, 3 + index, pkt.Data, 0, plength.Value);
                    // After the 3 header bytes and the data, i points at the checksum byte. The
                    // loop step then skips it and the byte after it.
                    i += 3;
                }
                i += pkt.Data.Length;
                sb.AppendFormat("NT=0x{0:X2}\r\n", pkt.NT);
                if (pkt.Extended)
                {
                    sb.AppendFormat("pktID=0x{0:X2}, attr=0x{1:X2}, payloadLen={2}\r\n",
                        pkt.ID, pkt.Attributes, pkt.Data.Length + 1);
                }
                sb.AppendFormat("Функция: 0x{0:X2} - {1}\r\n",
                    (byte)pkt.FunctionCode,
                    pkt.FunctionCode.ToString());
                sb.AppendFormat("Данные: {0} байт(а)\r\n", pkt.Data.Length);
                sb.AppendLine();
                if (pkt.Extended)
                {
                    // TLV decode only for extended format
                    if (pkt.FunctionCode == M4Opcode.NormRead_Rsp ||
                        pkt.FunctionCode == M4Opcode.PeriodicData_Write)
                    {
                        for (int j = 0; j < pkt.Data.Length;)
                        {
                            object obj;
                            var tag = pkt.Data[j];
                            // ParseTag returns the number of bytes consumed, and j moves by that
                            // amount to the next tag.
                            var parsed = Galsanor4M.ParseTag(pkt.Data, j, out obj);
                            var objType = "";
                            var objValue = "";
                            if (obj == null)
                            {
                                objType = "<null>";
                            }
                            else
                            {
                                switch (tag)
                                {
                                    case 0x04: objType = "OCTET STRING"; break;
                                    case 0x4A: objType = "PNUM"; break;
                                    // Flag width in bits comes from the consumed size minus two;
                                    // for example, 4 bytes consumed gives FLAGS_16.
                                    case 0x4B: objType = "FLAGS_" + ((parsed - 2) * 8); break;
                                    case 0x46: objType = "ACK"; break;
                                    case 0x55: objType = "ERR"; break;
                                    default: objType = obj.GetType().Name; break;
                                }

                                if (tag == 0x4B)
                                {
                                    objValue = Conversions.ArrayToString((byte[])obj, ",");
                                }
                                else if (obj is byte[])
                                {
                                    var len = ((byte[])obj).Length;
                                    // Byte arrays of 256 bytes or more are summarised by their
                                    // length instead of printed in hex.
                                    if (len < 256)
                                        objValue = BitConverter.ToString(obj as byte[]).Replace('-', ' ');
                                    else
                                        objValue = "[" + len + " bytes of data]";
                                }
                                else
                                {
                                    objValue = obj.ToString();
                                }
                            }

                            var s = string.Format("тэг 0x{0:X2}({1}): '{2}'", tag, objType, objValue);
                            sb.AppendLine(s);
                            j += parsed;
                        }
                    }
                    // The CRC is stored big-endian after the data. It covers 7 + data bytes
                    // starting after the start byte: NT, function, ID, attributes, two length
                    // bytes and the function code.
                    var chk = (buf[i] << 8) | buf[i + 1];
                    ushort clc = 0;
                    Protocol.CRC16(ref clc, buf, 1 + index, 7 + pkt.Data.Length);
                    var chkOk = (chk == clc) ? "OK" : string.Format("FAIL (ожидаемое 0x{0:X4})", clc);
                    sb.AppendLine();
                    sb.AppendFormat("CRC16: 0x{0:X4} {1}\r\n", chk, chkOk);

                }
                else
                {
                    sb.AppendLine(BitConverter.ToString(pkt.Data).Replace('-', ' '));
                    var chk = buf[i];
                    // The legacy checksum covers NT, the function code and the data; the start
                    // byte is excluded.
                    var clc = Galsanor4.Checksum8(buf, index + 1, 2 + pkt.Data.Length);
                    var chkOk = (chk == clc) ? "OK" : string.Format("FAIL (ожидаемое 0x{0:X2})", clc);
                    sb.AppendLine();
                    sb.AppendFormat("CS8: 0x{0:X2} {1}\r\n", chk, chkOk);
                }
                sb.AppendLine("-------------------------------");
            }

            desc = sb.ToString();
        }

        private void describePacket6(byte[] bytes, out string title, out string desc)
        {
            title = "--- магистральный протокол СПСеть ---";
            var pkt = SPBusPacket.Parse(bytes, 0, SPBusPacket.ParseFlags.None);

            StringBuilder sb = new StringBuilder();
            // Source and destination are printed only when both are present in the packet.
            if (pkt.DAD != null && pkt.SAD != null)
                sb.AppendFormat("src 0x{0:X2} -> dst 0x{1:X2}\r\n", pkt.SAD, pkt.DAD);
            if (!string.IsNullOrEmpty(pkt.DataHead))
                sb.AppendFormat("DataHead: '{0}'\r\n", pkt.DataHead);
            sb.AppendFormat("Функция: 0x{0:X2} - {1}\r\n",
                (byte)pkt.Func,
                pkt.Func.ToString());
            sb.AppendLine("---------");
            for (int i = 0; i < pkt.Records.Count; i++)
            {
                StringBuilder sbfields = new StringBuilder();
                for (int j = 0; j < (pkt.Records[i]).FieldCount; j++)
                {
                    sbfields.AppendFormat("'{0}', ", ((pkt.Records[i]).Fields[j]));
                }
                if (sbfields.Length > 0)
                    sbfields.Remove(sbfields.Length - 2, 2);
                sb.AppendFormat("{0}\r\n", sbfields);

            }
            ushort chkActual = 0;
            // The CRC skips the two leading marker bytes and the two trailing CRC bytes. For a
            // 20-byte frame it covers bytes 2 to 17 and compares the result with bytes 18 and 19,
            // read big-endian.
            Protocol.CRC16(ref chkActual, bytes, 2, bytes.Length - 4);
            var chkPacket = (ushort)(bytes[bytes.Length - 2] << 8 | bytes[bytes.Length - 1]);
            sb.AppendLine("---------");
            sb.AppendFormat("CRC16 0x{0:X4} {1}\r\n", chkPacket, (chkActual == chkPacket) ? "OK" : "FAIL");

            desc = sb.ToString();
        }

        private void interpretPacket(DataRowView row, out string title, out string description)
        {
            var evt = row[tcEventObj.Ordinal] as Connection.MonitorEvent;
            // Decodes the hex shown in the event column rather than evt.data, so an RX row is
            // decoded as its whole merged run. Line breaks and spaces are removed before the digit
            // pairs are parsed.
            var data = Convert.ToString(row[tcEventText.Ordinal]).Replace(Environment.NewLine, "").Replace(" ", "");
            // A trailing odd hex digit is ignored.
            var len = data.Length / 2;
            var buf = new byte[len];
            for (int k = 0; k < len; k++)
            {
                buf[k] = Convert.ToByte(data.Substring(k * 2, 2), 16);
            }
            description = "";
            title = "";
            try
            {
                var testProto = detectProtocol(buf);
                // When no protocol is recognised, the title and description stay empty.
                if (testProto != null && testProto == BusProtocolType.SPBus)
                {
                    describePacket6(buf, out title, out description);
                }
                else if (testProto != null && testProto == BusProtocolType.GalsanorM4)
                {
                    var dir = FlowDir.Request;
                    if (evt.evtType == Connection.MonitorEventType.EVT_RX)
                        dir = FlowDir.Response;
                    else if (evt.evtType == Connection.MonitorEventType.EVT_TX)
                        dir = FlowDir.Request;
                    else throw new Exception("wrong event type");
                    describePacket4(dir, buf, out title, out description);
                }
            }
            catch (Exception ex)
            {
                // Decoding errors such as indexes past the buffer end are shown in the report
                // instead of being raised.
                title = "Ошибка";
                description = ex.GetType().Name + "\r\n" + ex.Message;
            }
        }

        #endregion



    }
}
