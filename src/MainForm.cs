/*
 * One MessageConsumer is built with the window and runs on a background thread until the window
 * closes. Connect opens a UdpClient aimed at the server, starts a thread that feeds each received
 * datagram into the shared ReceiveQueue, and sends the credentials. The consumer's events are
 * posted with BeginInvoke to update the status, totals, log and process list. The process list
 * control's requests go out on the same socket. Setting udpClient to null ends a receive loop, and
 * closing the window disconnects, then stops and joins the consumer.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Zalnozo.Utilities;

namespace Zalnozo.Logging
{
    /// <summary>
    /// Connects to the log server over UDP, queues every datagram for one MessageConsumer and
    /// shows what it raises; the consumer's events arrive on its thread and are handed to this
    /// one.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Lives as long as the form: each connection's receive thread adds to it and the consumer
        /// thread removes from it.
        /// </summary>
        ReceiveQueue receiveQueue = new ReceiveQueue();
        MessageConsumer messageConsumer;
        Thread consumerThread;

        /// <summary>
        /// Null while disconnected; a receive thread runs for as long as this holds its socket.
        /// </summary>
        volatile UdpClient udpClient;

        /// <summary>
        /// Handlers are attached before the thread starts, so DoWork cannot raise an event before
        /// they are in place.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            lblTotals.Text = TotalsText(new MessageTotalEventArgs(0, 0, 0, 0));
            messageConsumer = new MessageConsumer(receiveQueue);
            messageConsumer.ProcessListEvent += messageConsumer_ProcessListEvent;
            messageConsumer.LogMessageEvent += messageConsumer_LogMessageEvent;
            messageConsumer.DroppedPacketEvent += messageConsumer_DroppedPacketEvent;
            messageConsumer.UpdateTotalsEvent += messageConsumer_UpdateTotalsEvent;
            messageConsumer.ResponseErrorMessageEvent += messageConsumer_ResponseErrorMessageEvent;
            consumerThread = new Thread(messageConsumer.DoWork);
            consumerThread.IsBackground = true;
            consumerThread.Start();
        }

        /// <summary>
        /// For 3, 1, 0 and 7 this gives "Critical: 3  Error: 1  Warning: 0  Debug: 7".
        /// </summary>
        private static string TotalsText(MessageTotalEventArgs e)
        {
            return string.Format("Critical: {0}  Error: {1}  Warning: {2}  Debug: {3}", e.Critical, e.Error, e.Warning, e.Debug);
        }

        private void AppendLog(string line)
        {
            txtLog.AppendText(line + Environment.NewLine);
        }

        /// <summary>
        /// Needs udpClient, so it is for use only between Connect and Disconnect; the type is
        /// stamped before the packet is serialized.
        /// </summary>
        private void Send(LogMessageId msgType, Packet packet)
        {
            packet.MsgType = msgType;
            byte[] data = packet.GetDataStream();
            udpClient.Send(data, data.Length);
        }

        /// <summary>
        /// Each thread gets its own client as state and compares it with the field, so it stops
        /// once Disconnect clears the field or a later Connect replaces it.
        /// </summary>
        private void ReceiveData(object state)
        {
            UdpClient client = (UdpClient)state;
            IPEndPoint remote = null;
            // Receive throws once Disconnect closes the socket, which ends the loop; a datagram
            // refused before the server runs throws too and is passed over.
            while (client == udpClient)
            {
                try
                {
                    receiveQueue.Add(client.Receive(ref remote));
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        private void btnConnect_Click(object sender, EventArgs e)
        {
            if (udpClient != null)
            {
                Disconnect();
                return;
            }
            // This constructor makes the server the socket's default remote host, which is why
            // Send passes no endpoint.
            udpClient = new UdpClient(txtServer.Text, (int)numPort.Value);
            Thread receiveThread = new Thread(ReceiveData);
            receiveThread.IsBackground = true;
            receiveThread.Start(udpClient);

            Packet packet = new Packet();
            // Lengths are ASCII byte counts; for "admin" and "secret" the packet carries 5 and 6,
            // then "adminsecret", as FormTests checks.
            packet.AddAuthentication((uint)Encoding.ASCII.GetByteCount(txtUserName.Text), (uint)Encoding.ASCII.GetByteCount(txtPassword.Text), txtUserName.Text, txtPassword.Text);
            Send(LogMessageId.Connect, packet);
            btnConnect.Text = "Disconnect";
            lblStatus.Text = "Connecting";
        }

        /// <summary>
        /// Clearing the totals also resets the sequence baseline, so the next connection reports
        /// no gap from this one.
        /// </summary>
        private void Disconnect()
        {
            // Sent first because Send goes through udpClient, which the next lines take away.
            Send(LogMessageId.Disconnect, new Packet());
            UdpClient client = udpClient;
            // Cleared before Close so that, when the blocked Receive throws, the receive loop sees
            // the change and ends.
            udpClient = null;
            client.Close();
            processListCtrl1.ClearDataGrid();
            messageConsumer.ClearMessageTotals();
            lblTotals.Text = TotalsText(new MessageTotalEventArgs(0, 0, 0, 0));
            lblStatus.Text = "Disconnected";
            btnConnect.Text = "Connect";
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (udpClient != null)
            {
                Disconnect();
            }
            // Once the consumer has stopped, nothing more is handed to this window.
            messageConsumer.RequestStop();
            // Join blocks the UI thread, but the handlers post with BeginInvoke, which does not
            // wait for this thread, so the consumer can still finish.
            consumerThread.Join();
        }

        private void processListCtrl1_SubscriptionRequestEvent(object sender, SubscriptionRequestEventArgs e)
        {
            Packet packet = new Packet();
            // The count goes first, then one PID and level per request in list order.
            packet.AddProcessCount(e.RequestList.Count);
            foreach (SubscriptionRequestData data in e.RequestList)
            {
                packet.AddLogLevel(data.PID, data.Level);
            }
            Send(LogMessageId.SubcriptionRequest, packet);
        }

        private void processListCtrl1_StartStreamEvent(object sender, EventArgs e)
        {
            Send(LogMessageId.StartStream, new Packet());
        }

        private void messageConsumer_ProcessListEvent(object sender, ProcessListEventArgs e)
        {
            BeginInvoke(new EventHandler<ProcessListEventArgs>(processListCtrl1.HandleProcessListEvent), sender, e);
        }

        private void messageConsumer_LogMessageEvent(object sender, LogMessageEventArgs e)
        {
            // e is disposed when this handler returns, so the line is made here.
            string line = LineFormatter.LogMessageText(e, false);
            BeginInvoke(new Action<string>(AppendLog), line);
        }

        private void messageConsumer_DroppedPacketEvent(object sender, LogMessageEventArgs e)
        {
            // e.Text is read now, so the posted call holds the string itself rather than e.
            BeginInvoke(new Action<string>(AppendLog), e.Text);
        }

        private void messageConsumer_UpdateTotalsEvent(object sender, MessageTotalEventArgs e)
        {
            // e holds the consumer's live counters, so the text is made here.
            string totals = TotalsText(e);
            BeginInvoke((MethodInvoker)delegate { lblTotals.Text = totals; });
        }

        private void messageConsumer_ResponseErrorMessageEvent(object sender, ResponseErrorMessageEventArgs e)
        {
            // The delegate reads e later, on the UI thread. Success enables the process list
            // control through IsConnected; any other code shows its message in the status and the
            // log, as FormTests expects for AuthenticationFailed.
            BeginInvoke((MethodInvoker)delegate
            {
                if (e.StatusCode == ErrorCode.Success)
                {
                    processListCtrl1.IsConnected = true;
                    lblStatus.Text = "Connected";
                }
                else
                {
                    lblStatus.Text = e.Message;
                    AppendLog(e.Message);
                }
            });
        }

        #region "Designer generated code"

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: defaults are localhost and port 5140, the port box allows 0 to 65535
        /// and the password is masked; the event handlers are wired here.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblServer = new System.Windows.Forms.Label();
            this.txtServer = new System.Windows.Forms.TextBox();
            this.lblPort = new System.Windows.Forms.Label();
            this.numPort = new System.Windows.Forms.NumericUpDown();
            this.lblUserName = new System.Windows.Forms.Label();
            this.txtUserName = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.btnConnect = new System.Windows.Forms.Button();
            this.processListCtrl1 = new Zalnozo.Logging.ProcessListCtrl();
            this.txtLog = new System.Windows.Forms.TextBox();
            this.lblTotals = new System.Windows.Forms.Label();
            this.lblStatus = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.numPort)).BeginInit();
            this.SuspendLayout();
            // 
            // lblServer
            // 
            this.lblServer.AutoSize = true;
            this.lblServer.Location = new System.Drawing.Point(12, 15);
            this.lblServer.Name = "lblServer";
            this.lblServer.Text = "Server:";
            // 
            // txtServer
            // 
            this.txtServer.Location = new System.Drawing.Point(80, 12);
            this.txtServer.Name = "txtServer";
            this.txtServer.Size = new System.Drawing.Size(150, 20);
            this.txtServer.TabIndex = 0;
            this.txtServer.Text = "localhost";
            // 
            // lblPort
            // 
            this.lblPort.AutoSize = true;
            this.lblPort.Location = new System.Drawing.Point(240, 15);
            this.lblPort.Name = "lblPort";
            this.lblPort.Text = "Port:";
            // 
            // numPort
            // 
            this.numPort.Location = new System.Drawing.Point(280, 12);
            this.numPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.numPort.Name = "numPort";
            this.numPort.Size = new System.Drawing.Size(75, 20);
            this.numPort.TabIndex = 1;
            this.numPort.Value = new decimal(new int[] { 5140, 0, 0, 0 });
            // 
            // lblUserName
            // 
            this.lblUserName.AutoSize = true;
            this.lblUserName.Location = new System.Drawing.Point(12, 41);
            this.lblUserName.Name = "lblUserName";
            this.lblUserName.Text = "User name:";
            // 
            // txtUserName
            // 
            this.txtUserName.Location = new System.Drawing.Point(80, 38);
            this.txtUserName.Name = "txtUserName";
            this.txtUserName.Size = new System.Drawing.Size(150, 20);
            this.txtUserName.TabIndex = 2;
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new System.Drawing.Point(12, 67);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Text = "Password:";
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(80, 64);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.Size = new System.Drawing.Size(150, 20);
            this.txtPassword.TabIndex = 3;
            // 
            // btnConnect
            // 
            this.btnConnect.Location = new System.Drawing.Point(280, 62);
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Size = new System.Drawing.Size(75, 23);
            this.btnConnect.TabIndex = 4;
            this.btnConnect.Text = "Connect";
            this.btnConnect.UseVisualStyleBackColor = true;
            this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);
            // 
            // processListCtrl1
            // 
            this.processListCtrl1.AutoSize = true;
            this.processListCtrl1.Location = new System.Drawing.Point(12, 95);
            this.processListCtrl1.Name = "processListCtrl1";
            this.processListCtrl1.Size = new System.Drawing.Size(353, 366);
            this.processListCtrl1.TabIndex = 5;
            this.processListCtrl1.SubscriptionRequestEvent += new System.EventHandler<Zalnozo.Logging.SubscriptionRequestEventArgs>(this.processListCtrl1_SubscriptionRequestEvent);
            this.processListCtrl1.StartStreamEvent += new System.EventHandler(this.processListCtrl1_StartStreamEvent);
            // 
            // txtLog
            // 
            this.txtLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtLog.Location = new System.Drawing.Point(380, 12);
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtLog.Size = new System.Drawing.Size(520, 420);
            this.txtLog.TabIndex = 6;
            this.txtLog.WordWrap = false;
            // 
            // lblTotals
            // 
            this.lblTotals.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lblTotals.AutoSize = true;
            this.lblTotals.Location = new System.Drawing.Point(380, 442);
            this.lblTotals.Name = "lblTotals";
            // 
            // lblStatus
            // 
            this.lblStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new System.Drawing.Point(12, 472);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Text = "Disconnected";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(912, 494);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.lblTotals);
            this.Controls.Add(this.txtLog);
            this.Controls.Add(this.processListCtrl1);
            this.Controls.Add(this.btnConnect);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.txtUserName);
            this.Controls.Add(this.lblUserName);
            this.Controls.Add(this.numPort);
            this.Controls.Add(this.lblPort);
            this.Controls.Add(this.txtServer);
            this.Controls.Add(this.lblServer);
            this.Name = "MainForm";
            this.Text = "Log Client";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.numPort)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.ComponentModel.IContainer components = null;
        private Label lblServer;
        private TextBox txtServer;
        private Label lblPort;
        private NumericUpDown numPort;
        private Label lblUserName;
        private TextBox txtUserName;
        private Label lblPassword;
        private TextBox txtPassword;
        private Button btnConnect;
        private ProcessListCtrl processListCtrl1;
        private TextBox txtLog;
        private Label lblTotals;
        private Label lblStatus;

        #endregion
    }
}
