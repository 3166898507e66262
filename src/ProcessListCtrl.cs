/*
 * A Windows Forms control that lists processes in a grid with read-only name and PID columns and a
 * log level drop-down on each row. HandleProcessListEvent rebuilds the rows and sets ProcessCount,
 * and the send button uses that count to read back each row's PID and chosen level into a
 * SubscriptionRequestEvent. Setting IsConnected turns both buttons on or off, and ClearDataGrid
 * empties the grid and disconnects. Start Logging raises StartStreamEvent once and then disables
 * itself until IsConnected is set again.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace Zalnozo.Logging
{
    public class ProcessListCtrl : UserControl
    {
        /// <summary>
        /// Cell indexes of the three grid columns, in the order the designer adds them.
        /// </summary>
        private enum Column { Name = 0, PID = 1, Level = 2 }

        List<ProcessInfo> ProcessList = new List<ProcessInfo>();

        ListSortDirection sortDirection;
        DataGridViewColumn sortColumn;

        bool isConnected = false;

        public ProcessListCtrl()
        {
            InitializeComponent();
            ProcessCount = 0;
            btnSendRequest.Enabled = false;
            btnStartStream.Enabled = false;
        }

        /// <summary>
        /// Number of rows filled from the last process list; reading rows back and sorting both
        /// depend on it.
        /// </summary>
        public int ProcessCount { get; set; }

        public bool IsConnected
        {
            get 
            {
                return isConnected;
            }
            set
            {
                isConnected = value;
                btnSendRequest.Enabled = isConnected;
                btnStartStream.Enabled = isConnected;
            }
        }

        public event EventHandler<SubscriptionRequestEventArgs> SubscriptionRequestEvent;
        public event EventHandler StartStreamEvent;

        /// <summary>
        /// Adds 14 blank rows and sizes the grid to their summed height plus the header height and
        /// 2 pixels.
        /// </summary>
        private void InitializeDataGridView()
        {
            for (int i = 0; i < 14; i++)
            {
                dataGridView1.Rows.Add();
            }
            int gridHeight = dataGridView1.Rows.GetRowsHeight(DataGridViewElementStates.None);
            dataGridView1.Height = gridHeight + dataGridView1.ColumnHeadersHeight + 2;
        }

        /// <summary>
        /// Going through the IsConnected setter also disables both buttons.
        /// </summary>
        public void ClearDataGrid()
        {
            dataGridView1.Rows.Clear();

            if (sortColumn != null)
            {
                sortColumn.HeaderCell.SortGlyphDirection = SortOrder.None;
            }
            sortColumn = null;
            ProcessCount = 0;
            IsConnected = false;
        }

        /// <summary>
        /// Reads rows in their displayed order, so after a sort the request follows the sorted
        /// order. The level text is parsed as a LogLevel, so Critical gives 2 and Debug gives 6.
        /// </summary>
        private void btnSendRequest_Click(object sender, EventArgs e)
        {
            SubscriptionRequestEventArgs val = new SubscriptionRequestEventArgs();
            for (int i = 0; i < ProcessCount; i++)
            {
                SubscriptionRequestData data = new SubscriptionRequestData();
                data.PID = (int)dataGridView1.Rows[i].Cells[(int)Column.PID].Value;
                data.Level = (int)Enum.Parse(typeof(LogLevel), (string)dataGridView1.Rows[i].Cells[(int)Column.Level].Value);
                val.Add(data);
            }
            if (SubscriptionRequestEvent != null)
            {
                SubscriptionRequestEvent(this, val);
            }
        }

        private void btnStartStream_Click(object sender, EventArgs e)
        {
            if (StartStreamEvent != null)
            {
                StartStreamEvent(this, e);
            }
            btnStartStream.Enabled = false;
        }

        /// <summary>
        /// Clicks on the Level column, or on an empty grid, are ignored. The first header click
        /// sorts ascending and every later click flips the direction, even on a different column:
        /// Name gives ascending, then PID gives descending, then PID again gives ascending.
        /// </summary>
        private void dataGridView1_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.ColumnIndex == (int)Column.Level || ProcessCount == 0)
            {
                return;
            }

            if (sortColumn == null)
            {
                sortColumn = dataGridView1.Columns[e.ColumnIndex];
                sortDirection = ListSortDirection.Ascending;
            }
            else
            {
                // The old column's glyph is cleared first because the clicked column may be a
                // different one.
                sortColumn.HeaderCell.SortGlyphDirection = SortOrder.None;
                sortColumn = dataGridView1.Columns[e.ColumnIndex];
                sortDirection = sortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            }

            dataGridView1.Sort(sortColumn, sortDirection);
            sortColumn.HeaderCell.SortGlyphDirection = sortDirection == ListSortDirection.Ascending ? SortOrder.Ascending : SortOrder.Descending;

            // Moving to the first cell and deselecting it leaves no cell highlighted after the
            // sort.
            dataGridView1.CurrentCell = dataGridView1[0,0];
            dataGridView1.CurrentCell.Selected = false;
        }

        /// <summary>
        /// Replaces all rows with the new list, giving each row a fresh level drop-down that starts
        /// at Critical, so any levels chosen earlier are lost.
        /// </summary>
        public void HandleProcessListEvent(object sender, ProcessListEventArgs e)
        {
            ProcessList = e.ProcessList;
            ProcessCount = ProcessList.Count;
            //Clear existing rows
            dataGridView1.Rows.Clear();
            //Fill with new rows
            for (int i = 0; i < ProcessCount; i++)
            {
                dataGridView1.Rows.Add();
                dataGridView1.Rows[i].Cells[(int)Column.Name].Value = ProcessList[i].Name;
                dataGridView1.Rows[i].Cells[(int)Column.Name].ReadOnly = true;
                dataGridView1.Rows[i].Cells[(int)Column.PID].Value = ProcessList[i].PID;
                dataGridView1.Rows[i].Cells[(int)Column.PID].ReadOnly = true;
                DataGridViewComboBoxCell levelComboBox = new DataGridViewComboBoxCell();
                levelComboBox.Items.AddRange("Critical", "Error", "Warning", "Info", "Debug");
                levelComboBox.Value = levelComboBox.Items[0];
                levelComboBox.DropDownWidth = 80;
                levelComboBox.FlatStyle = FlatStyle.Flat;
                dataGridView1.Rows[i].Cells[(int)Column.Level] = levelComboBox;

            }

            // Setting CurrentCell needs row 0 to exist, hence the guard.
            if (ProcessCount > 0)
            {
                dataGridView1.CurrentCell = dataGridView1[0,0];
                dataGridView1.CurrentCell.Selected = false;
            }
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

        private void InitializeComponent()
        {
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            this.btnSendRequest = new System.Windows.Forms.Button();
            this.btnStartStream = new System.Windows.Forms.Button();
            this.Column1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Column2 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Column3 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.SuspendLayout();
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.AllowUserToDeleteRows = false;
            this.dataGridView1.AllowUserToResizeColumns = false;
            this.dataGridView1.AllowUserToResizeRows = false;
            dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Menu;
            this.dataGridView1.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle1;
            this.dataGridView1.BackgroundColor = System.Drawing.SystemColors.ScrollBar;
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this.dataGridView1.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Column1,
            this.Column2,
            this.Column3});
            this.dataGridView1.EditMode = System.Windows.Forms.DataGridViewEditMode.EditOnEnter;
            this.dataGridView1.Location = new System.Drawing.Point(1, 1);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.RowHeadersVisible = false;
            this.dataGridView1.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.CellSelect;
            this.dataGridView1.Size = new System.Drawing.Size(351, 309);
            this.dataGridView1.TabIndex = 3;
            this.dataGridView1.TabStop = false;
            this.dataGridView1.ColumnHeaderMouseClick += new System.Windows.Forms.DataGridViewCellMouseEventHandler(this.dataGridView1_ColumnHeaderMouseClick);
            // 
            // btnSendRequest
            // 
            this.btnSendRequest.Location = new System.Drawing.Point(17, 330);
            this.btnSendRequest.Name = "btnSendRequest";
            this.btnSendRequest.Size = new System.Drawing.Size(169, 23);
            this.btnSendRequest.TabIndex = 1;
            this.btnSendRequest.Text = "Send Subscription Request";
            this.btnSendRequest.UseVisualStyleBackColor = true;
            this.btnSendRequest.Click += new System.EventHandler(this.btnSendRequest_Click);
            // 
            // btnStartStream
            // 
            this.btnStartStream.Location = new System.Drawing.Point(240, 330);
            this.btnStartStream.Name = "btnStartStream";
            this.btnStartStream.Size = new System.Drawing.Size(95, 23);
            this.btnStartStream.TabIndex = 2;
            this.btnStartStream.Text = "Start Logging";
            this.btnStartStream.UseVisualStyleBackColor = true;
            this.btnStartStream.Click += new System.EventHandler(this.btnStartStream_Click);
            // 
            // Column1
            // 
            this.Column1.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.Column1.HeaderText = "Process Name";
            this.Column1.MaxInputLength = 256;
            this.Column1.Name = "Column1";
            this.Column1.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Programmatic;
            // 
            // Column2
            // 
            this.Column2.HeaderText = "PID";
            this.Column2.MaxInputLength = 5;
            this.Column2.Name = "Column2";
            this.Column2.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Programmatic;
            this.Column2.Width = 70;
            // 
            // Column3
            // 
            this.Column3.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            this.Column3.HeaderText = "Log Level";
            this.Column3.MaxInputLength = 32;
            this.Column3.Name = "Column3";
            this.Column3.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.Column3.Width = 90;
            // 
            // ProcessListCtrl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.btnStartStream);
            this.Controls.Add(this.btnSendRequest);
            this.Controls.Add(this.dataGridView1);
            this.Name = "ProcessListCtrl";
            this.Size = new System.Drawing.Size(353, 366);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.ResumeLayout(false);

        }

        private System.ComponentModel.IContainer components = null;
        private DataGridView dataGridView1;
        private Button btnSendRequest;
        private Button btnStartStream;
        private DataGridViewTextBoxColumn Column1;
        private DataGridViewTextBoxColumn Column2;
        private DataGridViewTextBoxColumn Column3;

        #endregion
    }
}
