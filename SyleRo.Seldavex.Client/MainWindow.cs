/*
 * Provides a Windows Forms front end for a REST client. The user sets a URI, a method, a header
 * grid, optional basic-auth credentials and either body text or a picked file, and Send hands
 * these to RestClient. The returned Communication is written back into both the request and the
 * response panels. History entries and scenarios are shown through the same
 * ParseCommunicationIntoGuiFields path, which also colors tag-like text in the response body blue.
 * History lives in the RestClient and is mirrored by index in the list box, and it can be saved to
 * and loaded from XML.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Net;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using SyleRo.Seldavex.RESTClient;

namespace SyleRo.Seldavex {
        public class MainWindow : Form {
                private Label URILabel;
                private GroupBox _requestGroupBox;
                private GroupBox ResponseGroupBox;
                private DataGridView _requestHeaderDataGridView;
                private RichTextBox _requestBodyBox;
                private RichTextBox _responseBodyTextBox;
                private DataGridView _responseHeaderDataGridView;
                private TextBox _responseStatusDescriptionTextBox;
                private TextBox _responseStatusCodeTextBox;
                private DataGridViewTextBoxColumn KeyColumn;
                private DataGridViewTextBoxColumn Value;
                private ComboBox _methodComboBox;
                private ComboBox _requestUriComboBox;
                private Button SendButton;
                private GroupBox ScenarioGroupBox;
                private ListBox _historyListBox;
                private Button _loadHistoryButton;
                private Button _saveHistoryButton;
                private SplitContainer _communicationSplitBox;
                private Button _uploadFileButton;
                private DataGridViewTextBoxColumn dataGridViewTextBoxColumn1;
                private DataGridViewTextBoxColumn dataGridViewTextBoxColumn2;
                private Panel _buttonPanel;
                private Button _standardScenarios;
                private Button _loadScenarios;
                private Panel uriPanel;
                private Panel scenariosPanel;
                private Panel comPanel;
                private GroupBox reqBodyGroupBox;
                private GroupBox reqHeaderGroupBox;
                private SplitContainer requestSplitContainer;
                private SplitContainer responseSplitContainer;
                private GroupBox respHeaderGroupBox;
                private GroupBox respBodyGroupBox;
                private Panel statusPanel;
                private GroupBox historyGroupBox;
                private TextBox locationTextBox;
                private Button _clearHistoryButton;
                private Panel _credentialsPanel;
                private Label credentialsLabel;
                private TextBox _passwordTextBox;
                private TextBox _usernameTextBox;
                private Label _passwordLabel;
                private Label _usernameLabel;
                /// <summary>
                /// Holds the picked upload file's name and its open stream. When it is non-null a
                /// file is pending, the body box is read-only and the next send uses this stream
                /// instead of the body text.
                /// </summary>
                private Tuple<string, Stream> _uploadFileAndName;

                protected override void Dispose(bool disposing) {
                        if (disposing && (components != null)) {
                                components.Dispose();
                        }
                        base.Dispose(disposing);
                }

                /// <summary>
                /// Builds and docks the control tree. It also wires the click and selection
                /// handlers for Send, the history buttons, the scenario buttons, the upload button
                /// and the location box. Layout is suspended while properties are set and resumed
                /// at the end, so the form is laid out once rather than after every change.
                /// </summary>
                private void InitializeComponent() {
                        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainWindow));
                        this._requestGroupBox = new System.Windows.Forms.GroupBox();
                        this.requestSplitContainer = new System.Windows.Forms.SplitContainer();
                        this.reqHeaderGroupBox = new System.Windows.Forms.GroupBox();
                        this._credentialsPanel = new System.Windows.Forms.Panel();
                        this._passwordTextBox = new System.Windows.Forms.TextBox();
                        this._usernameTextBox = new System.Windows.Forms.TextBox();
                        this._passwordLabel = new System.Windows.Forms.Label();
                        this._usernameLabel = new System.Windows.Forms.Label();
                        this.credentialsLabel = new System.Windows.Forms.Label();
                        this._requestHeaderDataGridView = new System.Windows.Forms.DataGridView();
                        this.KeyColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
                        this.Value = new System.Windows.Forms.DataGridViewTextBoxColumn();
                        this.reqBodyGroupBox = new System.Windows.Forms.GroupBox();
                        this._requestBodyBox = new System.Windows.Forms.RichTextBox();
                        this.ResponseGroupBox = new System.Windows.Forms.GroupBox();
                        this.responseSplitContainer = new System.Windows.Forms.SplitContainer();
                        this.respHeaderGroupBox = new System.Windows.Forms.GroupBox();
                        this.statusPanel = new System.Windows.Forms.Panel();
                        this._responseStatusCodeTextBox = new System.Windows.Forms.TextBox();
                        this._responseStatusDescriptionTextBox = new System.Windows.Forms.TextBox();
                        this._responseHeaderDataGridView = new System.Windows.Forms.DataGridView();
                        this.dataGridViewTextBoxColumn1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
                        this.dataGridViewTextBoxColumn2 = new System.Windows.Forms.DataGridViewTextBoxColumn();
                        this.locationTextBox = new System.Windows.Forms.TextBox();
                        this.respBodyGroupBox = new System.Windows.Forms.GroupBox();
                        this._responseBodyTextBox = new System.Windows.Forms.RichTextBox();
                        this._methodComboBox = new System.Windows.Forms.ComboBox();
                        this._requestUriComboBox = new System.Windows.Forms.ComboBox();
                        this.SendButton = new System.Windows.Forms.Button();
                        this.URILabel = new System.Windows.Forms.Label();
                        this._communicationSplitBox = new System.Windows.Forms.SplitContainer();
                        this.ScenarioGroupBox = new System.Windows.Forms.GroupBox();
                        this.historyGroupBox = new System.Windows.Forms.GroupBox();
                        this._historyListBox = new System.Windows.Forms.ListBox();
                        this._loadHistoryButton = new System.Windows.Forms.Button();
                        this._saveHistoryButton = new System.Windows.Forms.Button();
                        this._clearHistoryButton = new System.Windows.Forms.Button();
                        this._uploadFileButton = new System.Windows.Forms.Button();
                        this._loadScenarios = new System.Windows.Forms.Button();
                        this._standardScenarios = new System.Windows.Forms.Button();
                        this._buttonPanel = new System.Windows.Forms.Panel();
                        this.uriPanel = new System.Windows.Forms.Panel();
                        this.scenariosPanel = new System.Windows.Forms.Panel();
                        this.comPanel = new System.Windows.Forms.Panel();
                        this._requestGroupBox.SuspendLayout();
                        ((System.ComponentModel.ISupportInitialize)(this.requestSplitContainer)).BeginInit();
                        this.requestSplitContainer.Panel1.SuspendLayout();
                        this.requestSplitContainer.Panel2.SuspendLayout();
                        this.requestSplitContainer.SuspendLayout();
                        this.reqHeaderGroupBox.SuspendLayout();
                        this._credentialsPanel.SuspendLayout();
                        ((System.ComponentModel.ISupportInitialize)(this._requestHeaderDataGridView)).BeginInit();
                        this.reqBodyGroupBox.SuspendLayout();
                        this.ResponseGroupBox.SuspendLayout();
                        ((System.ComponentModel.ISupportInitialize)(this.responseSplitContainer)).BeginInit();
                        this.responseSplitContainer.Panel1.SuspendLayout();
                        this.responseSplitContainer.Panel2.SuspendLayout();
                        this.responseSplitContainer.SuspendLayout();
                        this.respHeaderGroupBox.SuspendLayout();
                        this.statusPanel.SuspendLayout();
                        ((System.ComponentModel.ISupportInitialize)(this._responseHeaderDataGridView)).BeginInit();
                        this.respBodyGroupBox.SuspendLayout();
                        ((System.ComponentModel.ISupportInitialize)(this._communicationSplitBox)).BeginInit();
                        this._communicationSplitBox.Panel1.SuspendLayout();
                        this._communicationSplitBox.Panel2.SuspendLayout();
                        this._communicationSplitBox.SuspendLayout();
                        this.ScenarioGroupBox.SuspendLayout();
                        this.historyGroupBox.SuspendLayout();
                        this.uriPanel.SuspendLayout();
                        this.scenariosPanel.SuspendLayout();
                        this.comPanel.SuspendLayout();
                        this.SuspendLayout();
                        // 
                        // _requestGroupBox
                        // 
                        this._requestGroupBox.Controls.Add(this.requestSplitContainer);
                        this._requestGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
                        this._requestGroupBox.Location = new System.Drawing.Point(0, 0);
                        this._requestGroupBox.Name = "_requestGroupBox";
                        this._requestGroupBox.Size = new System.Drawing.Size(632, 288);
                        this._requestGroupBox.TabIndex = 4;
                        this._requestGroupBox.TabStop = false;
                        this._requestGroupBox.Text = "Request";
                        // 
                        // requestSplitContainer
                        // 
                        this.requestSplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
                        this.requestSplitContainer.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
                        this.requestSplitContainer.Location = new System.Drawing.Point(3, 16);
                        this.requestSplitContainer.Name = "requestSplitContainer";
                        // 
                        // requestSplitContainer.Panel1
                        // 
                        this.requestSplitContainer.Panel1.Controls.Add(this.reqHeaderGroupBox);
                        // 
                        // requestSplitContainer.Panel2
                        // 
                        this.requestSplitContainer.Panel2.Controls.Add(this.reqBodyGroupBox);
                        this.requestSplitContainer.Size = new System.Drawing.Size(626, 269);
                        this.requestSplitContainer.SplitterDistance = 250;
                        this.requestSplitContainer.SplitterWidth = 2;
                        this.requestSplitContainer.TabIndex = 6;
                        // 
                        // reqHeaderGroupBox
                        // 
                        this.reqHeaderGroupBox.Controls.Add(this._credentialsPanel);
                        this.reqHeaderGroupBox.Controls.Add(this._requestHeaderDataGridView);
                        this.reqHeaderGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
                        this.reqHeaderGroupBox.Location = new System.Drawing.Point(0, 0);
                        this.reqHeaderGroupBox.Name = "reqHeaderGroupBox";
                        this.reqHeaderGroupBox.Size = new System.Drawing.Size(250, 269);
                        this.reqHeaderGroupBox.TabIndex = 4;
                        this.reqHeaderGroupBox.TabStop = false;
                        this.reqHeaderGroupBox.Text = "Header";
                        // 
                        // _credentialsPanel
                        // 
                        this._credentialsPanel.Controls.Add(this._passwordTextBox);
                        this._credentialsPanel.Controls.Add(this._usernameTextBox);
                        this._credentialsPanel.Controls.Add(this._passwordLabel);
                        this._credentialsPanel.Controls.Add(this._usernameLabel);
                        this._credentialsPanel.Controls.Add(this.credentialsLabel);
                        this._credentialsPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
                        this._credentialsPanel.Location = new System.Drawing.Point(3, 211);
                        this._credentialsPanel.Name = "_credentialsPanel";
                        this._credentialsPanel.Size = new System.Drawing.Size(244, 55);
                        this._credentialsPanel.TabIndex = 4;
                        // 
                        // _passwordTextBox
                        // 
                        this._passwordTextBox.Location = new System.Drawing.Point(128, 30);
                        this._passwordTextBox.Name = "_passwordTextBox";
                        this._passwordTextBox.PasswordChar = '*';
                        this._passwordTextBox.Size = new System.Drawing.Size(113, 20);
                        this._passwordTextBox.TabIndex = 4;
                        // 
                        // _usernameTextBox
                        // 
                        this._usernameTextBox.Location = new System.Drawing.Point(128, 4);
                        this._usernameTextBox.Name = "_usernameTextBox";
                        this._usernameTextBox.Size = new System.Drawing.Size(113, 20);
                        this._usernameTextBox.TabIndex = 3;
                        // 
                        // _passwordLabel
                        // 
                        this._passwordLabel.AutoSize = true;
                        this._passwordLabel.Location = new System.Drawing.Point(70, 33);
                        this._passwordLabel.Name = "_passwordLabel";
                        this._passwordLabel.Size = new System.Drawing.Size(53, 13);
                        this._passwordLabel.TabIndex = 2;
                        this._passwordLabel.Text = "Password";
                        // 
                        // _usernameLabel
                        // 
                        this._usernameLabel.AutoSize = true;
                        this._usernameLabel.Location = new System.Drawing.Point(70, 7);
                        this._usernameLabel.Name = "_usernameLabel";
                        this._usernameLabel.Size = new System.Drawing.Size(55, 13);
                        this._usernameLabel.TabIndex = 1;
                        this._usernameLabel.Text = "Username";
                        // 
                        // credentialsLabel
                        // 
                        this.credentialsLabel.AutoSize = true;
                        this.credentialsLabel.Location = new System.Drawing.Point(4, 20);
                        this.credentialsLabel.Name = "credentialsLabel";
                        this.credentialsLabel.Size = new System.Drawing.Size(58, 13);
                        this.credentialsLabel.TabIndex = 0;
                        this.credentialsLabel.Text = "Basic Auth";
                        // 
                        // _requestHeaderDataGridView
                        // 
                        this._requestHeaderDataGridView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                                                                                                         | System.Windows.Forms.AnchorStyles.Left)
                                                                                                        | System.Windows.Forms.AnchorStyles.Right)));
                        this._requestHeaderDataGridView.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
                        this._requestHeaderDataGridView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
                                                                                                                               this.KeyColumn,
                                                                                                                               this.Value});
                        this._requestHeaderDataGridView.Location = new System.Drawing.Point(3, 16);
                        this._requestHeaderDataGridView.Name = "_requestHeaderDataGridView";
                        this._requestHeaderDataGridView.Size = new System.Drawing.Size(244, 193);
                        this._requestHeaderDataGridView.TabIndex = 3;
                        // 
                        // KeyColumn
                        // 
                        this.KeyColumn.HeaderText = "Key";
                        this.KeyColumn.Name = "KeyColumn";
                        // 
                        // Value
                        // 
                        this.Value.HeaderText = "Value";
                        this.Value.Name = "Value";
                        // 
                        // reqBodyGroupBox
                        // 
                        this.reqBodyGroupBox.Controls.Add(this._requestBodyBox);
                        this.reqBodyGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
                        this.reqBodyGroupBox.Location = new System.Drawing.Point(0, 0);
                        this.reqBodyGroupBox.Name = "reqBodyGroupBox";
                        this.reqBodyGroupBox.Size = new System.Drawing.Size(374, 269);
                        this.reqBodyGroupBox.TabIndex = 5;
                        this.reqBodyGroupBox.TabStop = false;
                        this.reqBodyGroupBox.Text = "Body";
                        // 
                        // _requestBodyBox
                        // 
                        this._requestBodyBox.Dock = System.Windows.Forms.DockStyle.Fill;
                        this._requestBodyBox.Location = new System.Drawing.Point(3, 16);
                        this._requestBodyBox.Name = "_requestBodyBox";
                        this._requestBodyBox.Size = new System.Drawing.Size(368, 250);
                        this._requestBodyBox.TabIndex = 0;
                        this._requestBodyBox.Text = "";
                        // 
                        // ResponseGroupBox
                        // 
                        this.ResponseGroupBox.Controls.Add(this.responseSplitContainer);
                        this.ResponseGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
                        this.ResponseGroupBox.Location = new System.Drawing.Point(0, 0);
                        this.ResponseGroupBox.Name = "ResponseGroupBox";
                        this.ResponseGroupBox.Size = new System.Drawing.Size(632, 311);
                        this.ResponseGroupBox.TabIndex = 5;
                        this.ResponseGroupBox.TabStop = false;
                        this.ResponseGroupBox.Text = "Response";
                        // 
                        // responseSplitContainer
                        // 
                        this.responseSplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
                        this.responseSplitContainer.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
                        this.responseSplitContainer.Location = new System.Drawing.Point(3, 16);
                        this.responseSplitContainer.Name = "responseSplitContainer";
                        // 
                        // responseSplitContainer.Panel1
                        // 
                        this.responseSplitContainer.Panel1.Controls.Add(this.respHeaderGroupBox);
                        // 
                        // responseSplitContainer.Panel2
                        // 
                        this.responseSplitContainer.Panel2.Controls.Add(this.respBodyGroupBox);
                        this.responseSplitContainer.Size = new System.Drawing.Size(626, 292);
                        this.responseSplitContainer.SplitterDistance = 250;
                        this.responseSplitContainer.SplitterWidth = 2;
                        this.responseSplitContainer.TabIndex = 8;
                        // 
                        // respHeaderGroupBox
                        // 
                        this.respHeaderGroupBox.Controls.Add(this.statusPanel);
                        this.respHeaderGroupBox.Controls.Add(this._responseHeaderDataGridView);
                        this.respHeaderGroupBox.Controls.Add(this.locationTextBox);
                        this.respHeaderGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
                        this.respHeaderGroupBox.Location = new System.Drawing.Point(0, 0);
                        this.respHeaderGroupBox.Name = "respHeaderGroupBox";
                        this.respHeaderGroupBox.Size = new System.Drawing.Size(250, 292);
                        this.respHeaderGroupBox.TabIndex = 0;
                        this.respHeaderGroupBox.TabStop = false;
                        this.respHeaderGroupBox.Text = "Header";
                        // 
                        // statusPanel
                        // 
                        this.statusPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
                        this.statusPanel.Controls.Add(this._responseStatusCodeTextBox);
                        this.statusPanel.Controls.Add(this._responseStatusDescriptionTextBox);
                        this.statusPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
                        this.statusPanel.Location = new System.Drawing.Point(3, 241);
                        this.statusPanel.Name = "statusPanel";
                        this.statusPanel.Size = new System.Drawing.Size(244, 28);
                        this.statusPanel.TabIndex = 8;
                        // 
                        // _responseStatusCodeTextBox
                        // 
                        this._responseStatusCodeTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
                        this._responseStatusCodeTextBox.Location = new System.Drawing.Point(3, 4);
                        this._responseStatusCodeTextBox.Name = "_responseStatusCodeTextBox";
                        this._responseStatusCodeTextBox.ReadOnly = true;
                        this._responseStatusCodeTextBox.Size = new System.Drawing.Size(42, 20);
                        this._responseStatusCodeTextBox.TabIndex = 6;
                        // 
                        // _responseStatusDescriptionTextBox
                        // 
                        this._responseStatusDescriptionTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                                                                                                              | System.Windows.Forms.AnchorStyles.Right)));
                        this._responseStatusDescriptionTextBox.Location = new System.Drawing.Point(51, 4);
                        this._responseStatusDescriptionTextBox.Name = "_responseStatusDescriptionTextBox";
                        this._responseStatusDescriptionTextBox.ReadOnly = true;
                        this._responseStatusDescriptionTextBox.Size = new System.Drawing.Size(193, 20);
                        this._responseStatusDescriptionTextBox.TabIndex = 7;
                        // 
                        // _responseHeaderDataGridView
                        // 
                        this._responseHeaderDataGridView.AllowUserToAddRows = false;
                        this._responseHeaderDataGridView.AllowUserToDeleteRows = false;
                        this._responseHeaderDataGridView.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
                        this._responseHeaderDataGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
                        this._responseHeaderDataGridView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
                                                                                                                                this.dataGridViewTextBoxColumn1,
                                                                                                                                this.dataGridViewTextBoxColumn2});
                        this._responseHeaderDataGridView.Dock = System.Windows.Forms.DockStyle.Fill;
                        this._responseHeaderDataGridView.Location = new System.Drawing.Point(3, 16);
                        this._responseHeaderDataGridView.Name = "_responseHeaderDataGridView";
                        this._responseHeaderDataGridView.ReadOnly = true;
                        this._responseHeaderDataGridView.Size = new System.Drawing.Size(244, 253);
                        this._responseHeaderDataGridView.TabIndex = 4;
                        // 
                        // dataGridViewTextBoxColumn1
                        // 
                        this.dataGridViewTextBoxColumn1.HeaderText = "Key";
                        this.dataGridViewTextBoxColumn1.Name = "dataGridViewTextBoxColumn1";
                        this.dataGridViewTextBoxColumn1.ReadOnly = true;
                        // 
                        // dataGridViewTextBoxColumn2
                        // 
                        this.dataGridViewTextBoxColumn2.HeaderText = "Value";
                        this.dataGridViewTextBoxColumn2.Name = "dataGridViewTextBoxColumn2";
                        this.dataGridViewTextBoxColumn2.ReadOnly = true;
                        // 
                        // locationTextBox
                        // 
                        this.locationTextBox.Dock = System.Windows.Forms.DockStyle.Bottom;
                        this.locationTextBox.Location = new System.Drawing.Point(3, 269);
                        this.locationTextBox.Name = "locationTextBox";
                        this.locationTextBox.ReadOnly = true;
                        this.locationTextBox.Size = new System.Drawing.Size(244, 20);
                        this.locationTextBox.TabIndex = 8;
                        this.locationTextBox.Visible = false;
                        this.locationTextBox.Click += new System.EventHandler(this.LocationTextBoxClick);
                        // 
                        // respBodyGroupBox
                        // 
                        this.respBodyGroupBox.Controls.Add(this._responseBodyTextBox);
                        this.respBodyGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
                        this.respBodyGroupBox.Location = new System.Drawing.Point(0, 0);
                        this.respBodyGroupBox.Name = "respBodyGroupBox";
                        this.respBodyGroupBox.Size = new System.Drawing.Size(374, 292);
                        this.respBodyGroupBox.TabIndex = 0;
                        this.respBodyGroupBox.TabStop = false;
                        this.respBodyGroupBox.Text = "Body";
                        // 
                        // _responseBodyTextBox
                        // 
                        this._responseBodyTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
                        this._responseBodyTextBox.Location = new System.Drawing.Point(3, 16);
                        this._responseBodyTextBox.Name = "_responseBodyTextBox";
                        this._responseBodyTextBox.ReadOnly = true;
                        this._responseBodyTextBox.Size = new System.Drawing.Size(368, 273);
                        this._responseBodyTextBox.TabIndex = 4;
                        this._responseBodyTextBox.Text = "";
                        // 
                        // _methodComboBox
                        // 
                        this._methodComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                                                                                             | System.Windows.Forms.AnchorStyles.Right)));
                        this._methodComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
                        this._methodComboBox.FormattingEnabled = true;
                        this._methodComboBox.Location = new System.Drawing.Point(632, 9);
                        this._methodComboBox.Name = "_methodComboBox";
                        this._methodComboBox.Size = new System.Drawing.Size(83, 21);
                        this._methodComboBox.TabIndex = 10;
                        // 
                        // _requestUriComboBox
                        // 
                        this._requestUriComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                                                                                                 | System.Windows.Forms.AnchorStyles.Right)));
                        this._requestUriComboBox.FormattingEnabled = true;
                        this._requestUriComboBox.Location = new System.Drawing.Point(38, 9);
                        this._requestUriComboBox.Name = "_requestUriComboBox";
                        this._requestUriComboBox.Size = new System.Drawing.Size(588, 21);
                        this._requestUriComboBox.TabIndex = 9;
                        // 
                        // SendButton
                        // 
                        this.SendButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
                        this.SendButton.Location = new System.Drawing.Point(721, 7);
                        this.SendButton.Name = "SendButton";
                        this.SendButton.Size = new System.Drawing.Size(60, 23);
                        this.SendButton.TabIndex = 8;
                        this.SendButton.Text = "Send";
                        this.SendButton.UseVisualStyleBackColor = true;
                        this.SendButton.Click += new System.EventHandler(this.SendButtonClick);
                        // 
                        // URILabel
                        // 
                        this.URILabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                                                                                     | System.Windows.Forms.AnchorStyles.Left)));
                        this.URILabel.AutoSize = true;
                        this.URILabel.Location = new System.Drawing.Point(6, 13);
                        this.URILabel.Name = "URILabel";
                        this.URILabel.Size = new System.Drawing.Size(26, 13);
                        this.URILabel.TabIndex = 7;
                        this.URILabel.Text = "URI";
                        // 
                        // _communicationSplitBox
                        // 
                        this._communicationSplitBox.Dock = System.Windows.Forms.DockStyle.Fill;
                        this._communicationSplitBox.Location = new System.Drawing.Point(0, 0);
                        this._communicationSplitBox.Name = "_communicationSplitBox";
                        this._communicationSplitBox.Orientation = System.Windows.Forms.Orientation.Horizontal;
                        // 
                        // _communicationSplitBox.Panel1
                        // 
                        this._communicationSplitBox.Panel1.Controls.Add(this._requestGroupBox);
                        // 
                        // _communicationSplitBox.Panel2
                        // 
                        this._communicationSplitBox.Panel2.Controls.Add(this.ResponseGroupBox);
                        this._communicationSplitBox.Size = new System.Drawing.Size(632, 603);
                        this._communicationSplitBox.SplitterDistance = 288;
                        this._communicationSplitBox.TabIndex = 8;
                        // 
                        // ScenarioGroupBox
                        // 
                        this.ScenarioGroupBox.Controls.Add(this.historyGroupBox);
                        this.ScenarioGroupBox.Controls.Add(this._uploadFileButton);
                        this.ScenarioGroupBox.Controls.Add(this._loadScenarios);
                        this.ScenarioGroupBox.Controls.Add(this._standardScenarios);
                        this.ScenarioGroupBox.Controls.Add(this._buttonPanel);
                        this.ScenarioGroupBox.Dock = System.Windows.Forms.DockStyle.Right;
                        this.ScenarioGroupBox.Location = new System.Drawing.Point(0, 0);
                        this.ScenarioGroupBox.Name = "ScenarioGroupBox";
                        this.ScenarioGroupBox.Size = new System.Drawing.Size(152, 603);
                        this.ScenarioGroupBox.TabIndex = 12;
                        this.ScenarioGroupBox.TabStop = false;
                        this.ScenarioGroupBox.Text = "Senarios";
                        // 
                        // historyGroupBox
                        // 
                        this.historyGroupBox.Controls.Add(this._historyListBox);
                        this.historyGroupBox.Controls.Add(this._loadHistoryButton);
                        this.historyGroupBox.Controls.Add(this._saveHistoryButton);
                        this.historyGroupBox.Controls.Add(this._clearHistoryButton);
                        this.historyGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
                        this.historyGroupBox.Location = new System.Drawing.Point(3, 297);
                        this.historyGroupBox.Name = "historyGroupBox";
                        this.historyGroupBox.Size = new System.Drawing.Size(146, 303);
                        this.historyGroupBox.TabIndex = 14;
                        this.historyGroupBox.TabStop = false;
                        this.historyGroupBox.Text = "History";
                        // 
                        // _historyListBox
                        // 
                        this._historyListBox.Dock = System.Windows.Forms.DockStyle.Fill;
                        this._historyListBox.FormattingEnabled = true;
                        this._historyListBox.Location = new System.Drawing.Point(3, 16);
                        this._historyListBox.Name = "_historyListBox";
                        this._historyListBox.Size = new System.Drawing.Size(140, 215);
                        this._historyListBox.TabIndex = 4;
                        this._historyListBox.SelectedIndexChanged += new System.EventHandler(this.HistoryListBoxSelectedIndexChanged);
                        // 
                        // _loadHistoryButton
                        // 
                        this._loadHistoryButton.Dock = System.Windows.Forms.DockStyle.Bottom;
                        this._loadHistoryButton.Location = new System.Drawing.Point(3, 231);
                        this._loadHistoryButton.Name = "_loadHistoryButton";
                        this._loadHistoryButton.Size = new System.Drawing.Size(140, 23);
                        this._loadHistoryButton.TabIndex = 3;
                        this._loadHistoryButton.Text = "Load History";
                        this._loadHistoryButton.UseVisualStyleBackColor = true;
                        this._loadHistoryButton.Click += new System.EventHandler(this.LoadHistoryButtonClick);
                        // 
                        // _saveHistoryButton
                        // 
                        this._saveHistoryButton.Dock = System.Windows.Forms.DockStyle.Bottom;
                        this._saveHistoryButton.Location = new System.Drawing.Point(3, 254);
                        this._saveHistoryButton.Name = "_saveHistoryButton";
                        this._saveHistoryButton.Size = new System.Drawing.Size(140, 23);
                        this._saveHistoryButton.TabIndex = 2;
                        this._saveHistoryButton.Text = "Save History";
                        this._saveHistoryButton.UseVisualStyleBackColor = true;
                        this._saveHistoryButton.Click += new System.EventHandler(this.SaveHistoryButtonClick);
                        // 
                        // _clearHistoryButton
                        // 
                        this._clearHistoryButton.Dock = System.Windows.Forms.DockStyle.Bottom;
                        this._clearHistoryButton.Location = new System.Drawing.Point(3, 277);
                        this._clearHistoryButton.Name = "_clearHistoryButton";
                        this._clearHistoryButton.Size = new System.Drawing.Size(140, 23);
                        this._clearHistoryButton.TabIndex = 5;
                        this._clearHistoryButton.Text = "Clear History";
                        this._clearHistoryButton.UseVisualStyleBackColor = true;
                        this._clearHistoryButton.Click += new System.EventHandler(this.ClearHistoryButtonClick);
                        // 
                        // _uploadFileButton
                        // 
                        this._uploadFileButton.Dock = System.Windows.Forms.DockStyle.Top;
                        this._uploadFileButton.Location = new System.Drawing.Point(3, 274);
                        this._uploadFileButton.Name = "_uploadFileButton";
                        this._uploadFileButton.Size = new System.Drawing.Size(146, 23);
                        this._uploadFileButton.TabIndex = 10;
                        this._uploadFileButton.Text = "Upload File";
                        this._uploadFileButton.UseVisualStyleBackColor = true;
                        this._uploadFileButton.Click += new System.EventHandler(this.UploadFileButtonClick);
                        // 
                        // _loadScenarios
                        // 
                        this._loadScenarios.Dock = System.Windows.Forms.DockStyle.Top;
                        this._loadScenarios.Location = new System.Drawing.Point(3, 251);
                        this._loadScenarios.Name = "_loadScenarios";
                        this._loadScenarios.Size = new System.Drawing.Size(146, 23);
                        this._loadScenarios.TabIndex = 12;
                        this._loadScenarios.Text = "Load Scenarios";
                        this._loadScenarios.UseVisualStyleBackColor = true;
                        this._loadScenarios.Click += new System.EventHandler(this.LoadScenariosClick);
                        // 
                        // _standardScenarios
                        // 
                        this._standardScenarios.Dock = System.Windows.Forms.DockStyle.Top;
                        this._standardScenarios.Location = new System.Drawing.Point(3, 228);
                        this._standardScenarios.Name = "_standardScenarios";
                        this._standardScenarios.Size = new System.Drawing.Size(146, 23);
                        this._standardScenarios.TabIndex = 13;
                        this._standardScenarios.Text = "Standard Scenarios";
                        this._standardScenarios.UseVisualStyleBackColor = true;
                        this._standardScenarios.Click += new System.EventHandler(this.StandardScenariosClick);
                        // 
                        // _buttonPanel
                        // 
                        this._buttonPanel.Dock = System.Windows.Forms.DockStyle.Top;
                        this._buttonPanel.Location = new System.Drawing.Point(3, 16);
                        this._buttonPanel.Name = "_buttonPanel";
                        this._buttonPanel.Size = new System.Drawing.Size(146, 212);
                        this._buttonPanel.TabIndex = 11;
                        // 
                        // uriPanel
                        // 
                        this.uriPanel.Controls.Add(this.URILabel);
                        this.uriPanel.Controls.Add(this._requestUriComboBox);
                        this.uriPanel.Controls.Add(this._methodComboBox);
                        this.uriPanel.Controls.Add(this.SendButton);
                        this.uriPanel.Dock = System.Windows.Forms.DockStyle.Top;
                        this.uriPanel.Location = new System.Drawing.Point(0, 0);
                        this.uriPanel.Name = "uriPanel";
                        this.uriPanel.Size = new System.Drawing.Size(784, 41);
                        this.uriPanel.TabIndex = 11;
                        // 
                        // scenariosPanel
                        // 
                        this.scenariosPanel.Controls.Add(this.ScenarioGroupBox);
                        this.scenariosPanel.Dock = System.Windows.Forms.DockStyle.Right;
                        this.scenariosPanel.Location = new System.Drawing.Point(632, 41);
                        this.scenariosPanel.Name = "scenariosPanel";
                        this.scenariosPanel.Size = new System.Drawing.Size(152, 603);
                        this.scenariosPanel.TabIndex = 13;
                        // 
                        // comPanel
                        // 
                        this.comPanel.AutoSize = true;
                        this.comPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
                        this.comPanel.Controls.Add(this._communicationSplitBox);
                        this.comPanel.Dock = System.Windows.Forms.DockStyle.Fill;
                        this.comPanel.Location = new System.Drawing.Point(0, 41);
                        this.comPanel.Name = "comPanel";
                        this.comPanel.Size = new System.Drawing.Size(632, 603);
                        this.comPanel.TabIndex = 14;
                        // 
                        // MainWindow
                        // 
                        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
                        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
                        this.ClientSize = new System.Drawing.Size(784, 644);
                        this.Controls.Add(this.comPanel);
                        this.Controls.Add(this.scenariosPanel);
                        this.Controls.Add(this.uriPanel);
                        this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
                        this.Name = "MainWindow";
                        this.Text = "GALNODEX REST Client";
                        this._requestGroupBox.ResumeLayout(false);
                        this.requestSplitContainer.Panel1.ResumeLayout(false);
                        this.requestSplitContainer.Panel2.ResumeLayout(false);
                        ((System.ComponentModel.ISupportInitialize)(this.requestSplitContainer)).EndInit();
                        this.requestSplitContainer.ResumeLayout(false);
                        this.reqHeaderGroupBox.ResumeLayout(false);
                        this._credentialsPanel.ResumeLayout(false);
                        this._credentialsPanel.PerformLayout();
                        ((System.ComponentModel.ISupportInitialize)(this._requestHeaderDataGridView)).EndInit();
                        this.reqBodyGroupBox.ResumeLayout(false);
                        this.ResponseGroupBox.ResumeLayout(false);
                        this.responseSplitContainer.Panel1.ResumeLayout(false);
                        this.responseSplitContainer.Panel2.ResumeLayout(false);
                        ((System.ComponentModel.ISupportInitialize)(this.responseSplitContainer)).EndInit();
                        this.responseSplitContainer.ResumeLayout(false);
                        this.respHeaderGroupBox.ResumeLayout(false);
                        this.respHeaderGroupBox.PerformLayout();
                        this.statusPanel.ResumeLayout(false);
                        this.statusPanel.PerformLayout();
                        ((System.ComponentModel.ISupportInitialize)(this._responseHeaderDataGridView)).EndInit();
                        this.respBodyGroupBox.ResumeLayout(false);
                        this._communicationSplitBox.Panel1.ResumeLayout(false);
                        this._communicationSplitBox.Panel2.ResumeLayout(false);
                        ((System.ComponentModel.ISupportInitialize)(this._communicationSplitBox)).EndInit();
                        this._communicationSplitBox.ResumeLayout(false);
                        this.ScenarioGroupBox.ResumeLayout(false);
                        this.historyGroupBox.ResumeLayout(false);
                        this.uriPanel.ResumeLayout(false);
                        this.uriPanel.PerformLayout();
                        this.scenariosPanel.ResumeLayout(false);
                        this.comPanel.ResumeLayout(false);
                        this.ResumeLayout(false);
                        this.PerformLayout();
                }

                private System.ComponentModel.IContainer components = null;
                /// <summary>
                /// Owns the request history and the scenario store that every handler below reads
                /// or replaces.
                /// </summary>
                readonly RestClient _restClient = new RestClient();
                /// <summary>
                /// Seeds the request panel with one default URI and a Content-Type row, binds the
                /// method list to the enum and builds the scenario buttons from whatever scenarios
                /// the client already knows.
                /// </summary>
                public MainWindow() {
                        InitializeComponent();

                        //initialize request panel
                        _requestUriComboBox.Items.Add("http://localhost:3826/datagridservice");
                        _requestUriComboBox.SelectedIndex = 0;
                        _requestBodyBox.DoubleClick += RequestBodyBoxClicked;
                        _requestHeaderDataGridView.Rows.Add("Content-Type", "text/xml");
                        // Binding to the enum values makes SelectedValue return an HttpMethods
                        // value, which CreateRequestFromGuiFields casts directly.
                        _methodComboBox.DataSource = Enum.GetValues(typeof(HttpMethods));
                        _methodComboBox.SelectedItem = _methodComboBox.Items[0];

                        //initialize response panel
                        _responseBodyTextBox.DetectUrls = true;
                        // Because DetectUrls is on, clicking a URL in the response body copies it
                        // into the URI box through LinkClicked, without sending anything.
                        _responseBodyTextBox.LinkClicked += LinkClicked;

                        //initalize scenario panel
                        InitializeScenarioButtonPanel();
                }

                public void LinkClicked(Object sender, LinkClickedEventArgs e) {
                        _requestUriComboBox.Text = e.LinkText;
                }

                /// <summary>
                /// Rebuilds one button per scenario name, stacked 32 pixels apart. For example,
                /// three names give buttons at y = 0, 32 and 64, each as wide as the panel.
                /// </summary>
                public void InitializeScenarioButtonPanel() {
                        // The panel is cleared first so that reloading scenarios does not
                        // duplicate buttons; the old buttons are disposed, not just removed.
                        var oldButtons = new Control[_buttonPanel.Controls.Count];
                        _buttonPanel.Controls.CopyTo(oldButtons, 0);
                        _buttonPanel.Controls.Clear();
                        foreach (var oldButton in oldButtons) oldButton.Dispose();
                        int height = 0;
                        foreach (string scenario in _restClient.ScenarioManagement.GetScenarioNames()) {
                                Button button = new Button {
                                        Text = scenario,
                                        Location = new Point(0, height),
                                        Width = _buttonPanel.Width
                                };
                                height += 32;
                                button.Click += ScenarioButtonClick;
                                _buttonPanel.Controls.Add(button);
                        }
                        _buttonPanel.Invalidate();
                }

                /// <summary>
                /// The button's caption is the scenario name, so it doubles as the key passed to
                /// LoadScenario.
                /// </summary>
                public void ScenarioButtonClick(Object sender, EventArgs e) {
                        Button button = (Button) sender;
                        LoadScenario(button.Text);
                }

                /// <summary>
                /// Any exception from building, sending or parsing shows "ERR" as the status code,
                /// with the message, target site and stack trace in the response body. The history
                /// list is refreshed only when the send succeeds.
                /// </summary>
                void SendButtonClick(object sender, EventArgs e) {
                        try {
                                // This runs before the request, so a typed URI is kept in the
                                // drop-down even if the send then fails.
                                AddUriToUriComboBoxIfNotAlreadyAdded();
                                CreateRequestAndParseResponse();
                                PopulateHistoryListBox();
                        }
                        catch (Exception exception) {
                                _responseStatusCodeTextBox.Text = "ERR";
                                _responseBodyTextBox.Text = String.Format("{0}\n{1}\n{2}", exception.Message,
                                                                          exception.TargetSite, exception.StackTrace);
                        }
                }

                private void AddUriToUriComboBoxIfNotAlreadyAdded() {
                        if (string.IsNullOrEmpty(_requestUriComboBox.Text)) return;
                        if (!_requestUriComboBox.Items.Contains(_requestUriComboBox.Text)) {
                                _requestUriComboBox.Items.Add(_requestUriComboBox.Text);
                        }
                }

                /// <summary>
                /// Rebuilds the list in the same order as History, so a list index equals a History
                /// index; HistoryListBoxSelectedIndexChanged relies on that. Clearing the items
                /// sets the selection to -1, which that handler ignores.
                /// </summary>
                private void PopulateHistoryListBox() {
                        List<Communication> history = _restClient.History;
                        _historyListBox.Items.Clear();
                        foreach (var communication in history) {
                                _historyListBox.Items.Add(communication.RequestMethod + ":" + communication.RequestUri);
                        }
                }

                private void CreateRequestAndParseResponse() {
                        Communication communication = CreateRequestFromGuiFields();
                        ParseCommunicationIntoGuiFields(communication);
                }

                /// <summary>
                /// Gathers the grid headers, the selected method and the credentials. It sends
                /// either the body text or the pending file stream and returns the client's
                /// Communication.
                /// </summary>
                private Communication CreateRequestFromGuiFields() {
                        var requestHeaders = ExtractCollectionFromMessageDataGridView();
                        var method = (HttpMethods)_methodComboBox.SelectedValue;
                        NetworkCredential networkCredential = null;
                        // A credential is built only when both username and password are filled
                        // in. With either field empty, no credential is sent.
                        if (BothNotNullOrEmpty(_passwordTextBox.Text, _usernameTextBox.Text)) {
                                networkCredential = new NetworkCredential(_usernameTextBox.Text, _passwordTextBox.Text);
                        }

                        // With no file pending, the body box text is sent as the body.
                        if (_uploadFileAndName == null) {
                                return _restClient.PrepareAndSendRequest(_requestUriComboBox.Text, method, requestHeaders,
                                                                         _requestBodyBox.Text, networkCredential);
                        }

                        var communication = _restClient.PrepareAndSendRequest(_requestUriComboBox.Text, method,
                                                                              requestHeaders,
                                                                              _uploadFileAndName.Item2, networkCredential);
                        // The upload stream is used for one send only. It is closed and cleared
                        // here, and the body box made editable, so the next send falls back to the
                        // body text.
                        _uploadFileAndName.Item2.Close();
                        _uploadFileAndName = null;
                        _requestBodyBox.ReadOnly = false;
                        return communication;
                }

                /// <summary>
                /// Only rows whose key and value are both non-empty become headers. This also skips
                /// the grid's blank new-entry row, whose cells are null.
                /// </summary>
                private WebHeaderCollection ExtractCollectionFromMessageDataGridView() {
                        var requestHeaders = new WebHeaderCollection();
                        foreach (DataGridViewRow row in _requestHeaderDataGridView.Rows) {
                                var keyCell = row.Cells[0];
                                var valueCell = row.Cells[1];
                                var key = (string)keyCell.Value;
                                var value = (string)valueCell.Value;
                                if (BothNotNullOrEmpty(key, value)) {
                                        requestHeaders.Add(key, value);
                                }
                        }
                        return requestHeaders;
                }

                private static bool BothNotNullOrEmpty(string key, string value) {
                        return !string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value);
                }

                /// <summary>
                /// Fills the request and the response panels from one Communication, so a history
                /// entry or scenario becomes the next editable request.
                /// </summary>
                private void ParseCommunicationIntoGuiFields(Communication communication) {
                        //request
                        ExtractHeadersIntoDataGridView(communication.RequestHeaders, _requestHeaderDataGridView);
                        _requestUriComboBox.Text = communication.RequestUri;
                        _requestBodyBox.Text = communication.RequestBody;

                        //get method
                        HttpMethods method;
                        // If the stored method text does not parse, ignoring case, method keeps
                        // the enum's zero value.
                        Enum.TryParse(communication.RequestMethod, true, out method);
                        _methodComboBox.SelectedItem = method;

                        //response
                        ExtractHeadersIntoDataGridView(communication.ResponseHeaders, _responseHeaderDataGridView);
                        _responseBodyTextBox.Text = communication.ResponseBody;
                        _responseStatusCodeTextBox.Text = communication.ResponseStatusCode;
                        _responseStatusDescriptionTextBox.Text = communication.ResponseStatusDescription;
                        // The Location header is matched by exact key. When it is present its
                        // value is shown in a clickable box; otherwise the box is emptied and
                        // hidden so a stale value from an earlier response does not remain.
                        if (communication.ResponseHeaders.Exists(item => item.Key == "Location")) {
                                locationTextBox.Text = communication.ResponseHeaders.Find(item => item.Key == "Location").Value;
                                locationTextBox.Visible = true;
                        }
                        else {
                                locationTextBox.Text = string.Empty;
                                locationTextBox.Visible = false;
                        }
                        // This must come after the body text is set, because highlighting rebuilds
                        // the text from the box itself.
                        ApplySyntaxHighlighting();
                }

                /// <summary>
                /// Replaces all rows in the grid, so headers from an earlier message are not left
                /// behind.
                /// </summary>
                private static void ExtractHeadersIntoDataGridView(IEnumerable<SerializableTuple<string, string>> headers,
                                                                  DataGridView dataGridView) {
                        dataGridView.Rows.Clear();
                        foreach (var headerField in headers) {
                                dataGridView.Rows.Add(headerField.Key, headerField.Value);
                        }
                }

                /// <summary>
                /// Splits the current body on "\n", empties the box and re-appends each line
                /// through ParseLine. Each line is followed by a "\n", so the text ends with one
                /// extra newline.
                /// </summary>
                private void ApplySyntaxHighlighting() {
                        var regex = new Regex(@"\n");
                        string[] lines = regex.Split(_responseBodyTextBox.Text);
                        _responseBodyTextBox.Text = string.Empty;
                        foreach (var line in lines) {
                                ParseLine(line);
                        }
                }

                private void ParseLine(string line) {
                        // The capturing group makes Split keep the matched tags. For example,
                        // "<a>x</a>" becomes "", "<a>", "x", "</a>" and "", and only the two tags
                        // are colored blue.
                        var regex = new Regex(@"([<][^><]*[>])");
                        string[] tokens = regex.Split(line);
                        foreach (var token in tokens) {
                                // The color is reset to black before every token, so blue applies
                                // only to the token that follows it.
                                _responseBodyTextBox.SelectionColor = Color.Black;
                                if (IsXmlTag(token)) {
                                        _responseBodyTextBox.SelectionColor = Color.Blue;
                                }
                                // Assigning SelectedText at the caret appends the token using the
                                // color just set.
                                _responseBodyTextBox.SelectedText = token;
                        }
                        // Restores the newline that the split in ApplySyntaxHighlighting removed.
                        _responseBodyTextBox.SelectedText = "\n";
                }

                private static bool IsXmlTag(string token) {
                        return token.StartsWith("<") && token.EndsWith(">");
                }

                /// <summary>
                /// The reader rejects any DTD with an exception and resolves no external resources.
                /// Files with a DTD therefore fail to load and are reported through the callers'
                /// catch blocks.
                /// </summary>
                private static XmlReader CreateSafeXmlReader(Stream stream) {
                        var settings = new XmlReaderSettings {
                                DtdProcessing = DtdProcessing.Prohibit,
                                XmlResolver = null
                        };
                        return XmlReader.Create(stream, settings);
                }

                /// <summary>
                /// Serializes the whole History with XmlSerializer for its runtime type. A failure
                /// is written into the response body, and the file stream is closed in every case.
                /// </summary>
                private void SaveHistoryButtonClick(object sender, EventArgs e) {
                        var saveHistoryDialog = new SaveFileDialog();
                        if (saveHistoryDialog.ShowDialog() != DialogResult.OK) return;
                        var fileStream = saveHistoryDialog.OpenFile();

                        try {
                                var serializer = new XmlSerializer(_restClient.History.GetType());
                                serializer.Serialize(fileStream, _restClient.History);
                        }
                        catch (Exception exception) {
                                _responseBodyTextBox.Text = "Error in saving History! Reason: " + exception.Message;
                        }
                        finally {
                                fileStream.Close();
                        }
                }

                /// <summary>
                /// Replaces History with the deserialized list and refreshes the list box. On
                /// failure the old history is kept and the reason is shown in the response body.
                /// </summary>
                private void LoadHistoryButtonClick(object sender, EventArgs e) {
                        var loadHistoryDialog = new OpenFileDialog();
                        if (loadHistoryDialog.ShowDialog() != DialogResult.OK) return;
                        var fileStream = loadHistoryDialog.OpenFile();

                        try {
                                var serializer = new XmlSerializer(_restClient.History.GetType());
                                _restClient.History = (List<Communication>)serializer.Deserialize(CreateSafeXmlReader(fileStream));
                                PopulateHistoryListBox();
                        }
                        catch (Exception exception) {
                                _responseBodyTextBox.Text = "Error in loading History! Reason: " + exception.Message;
                        }
                        finally {
                                fileStream.Close();
                        }
                }

                private void HistoryListBoxSelectedIndexChanged(object sender, EventArgs e) {
                        // A selection index of -1, as when the list has just been cleared, is
                        // ignored.
                        if (_historyListBox.SelectedIndex < 0) return;
                        ParseCommunicationIntoGuiFields(_restClient.History[_historyListBox.SelectedIndex]);
                }

                /// <summary>
                /// Asks the scenario store for the named Communication and shows it like a history
                /// entry. A failure is reported in the response body and leaves the panels as they
                /// were.
                /// </summary>
                private void LoadScenario(string scenarioFile) {
                        try {
                                Communication communication = _restClient.ScenarioManagement.LoadScenario(scenarioFile);
                                ParseCommunicationIntoGuiFields(communication);
                        }
                        catch (Exception exception) {
                                _responseBodyTextBox.Text = String.Format("Scenario {0} couldn't be loaded.\r\n{1}",
                                                                          scenarioFile, exception.Message);
                        }
                }

                /// <summary>
                /// Keeps the chosen file open for the next send. It also replaces all request
                /// headers with a single Content-Type guessed from the extension and locks the body
                /// box.
                /// </summary>
                private void UploadFileButtonClick(object sender, EventArgs e) {
                        var uploadFileDialog = new OpenFileDialog();
                        if (uploadFileDialog.ShowDialog() != DialogResult.OK) return;
                        // A file still pending is closed before the new one replaces it.
                        if (_uploadFileAndName != null) _uploadFileAndName.Item2.Close();
                        _uploadFileAndName = new Tuple<string, Stream>(uploadFileDialog.FileName,uploadFileDialog.OpenFile());
                        _requestHeaderDataGridView.Rows.Clear();
                        _requestHeaderDataGridView.Rows.Add(new[] { "Content-Type", MimeType(uploadFileDialog.FileName) });
                        DeactivateInputBodyBox();
                }

                /// <summary>
                /// Looks up the lower-cased extension under HKEY_CLASSES_ROOT and uses its "Content
                /// Type" value. For example, "Report.PDF" is looked up as ".pdf". A missing key, a
                /// missing value or any exception gives application/octet-stream.
                /// </summary>
                private static string MimeType(string filename) {
                        try {
                                string mime = "application/octet-stream";
                                string ext = System.IO.Path.GetExtension(filename);
                                if (ext != null) {
                                        string value = ext.ToLower();
                                        using (RegistryKey regkey = Registry.ClassesRoot.OpenSubKey(value))
                                                if (regkey != null && regkey.GetValue("Content Type") != null) mime = regkey.GetValue("Content Type").ToString();
                                }
                                return mime;
                        }
                        catch (Exception) { return "application/octet-stream"; }
                }

                /// <summary>
                /// The read-only flag marks that a file is pending; RequestBodyBoxClicked checks it
                /// before unloading.
                /// </summary>
                private void DeactivateInputBodyBox() {
                        _requestBodyBox.ReadOnly = true;
                        _requestBodyBox.Invalidate();
                        _requestBodyBox.Text = "File " + _uploadFileAndName.Item1 + " loaded. Double-Click here to unload.";
                }

                /// <summary>
                /// Acts only while a file is pending, which is shown by the read-only body. It
                /// drops the file and restores the editable body and the default Content-Type row.
                /// </summary>
                private void RequestBodyBoxClicked(object sender, EventArgs e) {
                        if (!_requestBodyBox.ReadOnly) return;
                        // The pending file is closed before it is dropped.
                        _uploadFileAndName.Item2.Close();
                        _uploadFileAndName = null;
                        _requestBodyBox.Text = string.Empty;
                        _requestBodyBox.ReadOnly = false;
                        _requestHeaderDataGridView.Rows.Clear();
                        _requestHeaderDataGridView.Rows.Add("Content-Type", "text/xml");
                }

                /// <summary>
                /// Reads a saved list of communications as scenarios and rebuilds the buttons. On
                /// error the reason is shown, the existing buttons stay and the stream is still
                /// closed.
                /// </summary>
                private void LoadScenariosClick(object sender, EventArgs e) {
                        var loadScenarioDialog = new OpenFileDialog();
                        if (loadScenarioDialog.ShowDialog() != DialogResult.OK) return;
                        var fileStream = loadScenarioDialog.OpenFile();

                        try {
                                var serializer = new XmlSerializer(_restClient.History.GetType());
                                _restClient.ScenarioManagement.LoadScenarios((List<Communication>) serializer.Deserialize(CreateSafeXmlReader(fileStream)));
                                InitializeScenarioButtonPanel();
                        }
                        catch (Exception exception) {
                                _responseBodyTextBox.Text = "Error in loading Scenarios! Reason: " + exception.Message;
                        }
                        finally {
                                fileStream.Close();
                        }
                }

                /// <summary>
                /// The buttons are rebuilt after the store changes, so they match the new scenario
                /// names.
                /// </summary>
                private void StandardScenariosClick(object sender, EventArgs e) {
                        _restClient.ScenarioManagement.LoadStandardScenarios();
                        InitializeScenarioButtonPanel();
                }

                /// <summary>
                /// Copies a non-empty Location value into the URI box and switches to GET, ready
                /// for a follow-up request. It does not send.
                /// </summary>
                private void LocationTextBoxClick(object sender, EventArgs e) {
                        if (locationTextBox.Text != string.Empty) {
                                _requestUriComboBox.Text = locationTextBox.Text;
                                _methodComboBox.SelectedItem = HttpMethods.GET;
                        }
                }

                /// <summary>
                /// Empties the client's list in place, then refreshes the view so the list box
                /// indexes still match History.
                /// </summary>
                private void ClearHistoryButtonClick(object sender, EventArgs e) {
                        _restClient.History.Clear();
                        PopulateHistoryListBox();
                }
        }
}
