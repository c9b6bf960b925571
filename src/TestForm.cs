/*
 * A Windows Forms harness that drives one SAPI 5 SpVoice. On load it creates the voice, hooks its
 * events and fills the voice, output device and format lists from the engine. Speak copies the
 * chosen voice, output, rate, volume, format and XML mode onto the voice and speaks
 * asynchronously, disabling the settings controls until EndStream re-enables them. Event handlers
 * log each event to the events list, and the Word handler also highlights the spoken word. Save
 * renders synchronously into a WAV file on the desktop and then opens that file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Media;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Talsatec.Internationalisation;
using SpeechLib;

namespace SAPI5Test
{
	public partial class TestForm : Form
    {
        #region Member Variables

        /// <summary>
        /// Created in TestForm_Load and shared by every handler; its voice, output, rate and volume
        /// are rewritten before each speak or save.
        /// </summary>
        private SpVoice mCurrentVoice;
        /// <summary>
        /// Kept in the same order as mVoicesList.Items, so a list box index picks the matching
        /// token directly; AddTokens fills both together.
        /// </summary>
        private List<ISpeechObjectToken> mVoices = new List<ISpeechObjectToken>();
        /// <summary>
        /// Index-parallel to mOutputList.Items in the same way mVoices is to the voices list.
        /// </summary>
        private List<ISpeechObjectToken> mOutputs = new List<ISpeechObjectToken>();
        /// <summary>
        /// Built in TestForm_Load from a Languages folder beside the assembly; user-visible strings
        /// are looked up in it by key.
        /// </summary>
        private Talsatec.Internationalisation.I18N mI18n;

        #endregion

        #region Designer Boilerplate

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private ListBox mVoicesList;
        private TextBox mTextToSpeak;
        private Button mSpeakBtn;
        private ListBox mEventsList;
        private Label mEventsLbl;
        private Label mVoicesLbl;
        private Label mTextToSpeakLbl;
        private SplitContainer splitContainer1;
        private Label mOutDeviceLbl;
        private ComboBox mOutputList;
        private Button mInsertSsmlBtn;
        private Button mInsertSapiBtn;
        private Button mInsertPlainBtn;
        private TrackBar mSpeedTrack;
        private Label mSpeedLbl;
        private Label mVolumeLbl;
        private TrackBar mVolumeTrack;
        private Button mSaveBtn;
        private Button mPlaySoundBtn;
        private GroupBox mXmlGroup;
        private RadioButton mXmlDef;
        private RadioButton mXmlNo;
        private RadioButton mXmlYes;
        private ComboBox mFormatList;
        private Label mFormatLbl;
        private Button mOpenCPanelBtn;
        
        public TestForm()
        {
            InitializeComponent();
		}

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The starting label texts "Speed (0)" and "Volume (80)" are fixed here to match the track
        /// bars' starting values, because the Scroll handlers only rewrite them after a bar moves.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(TestForm));
            mVoicesList = new ListBox();
            mTextToSpeak = new TextBox();
            mSpeakBtn = new Button();
            mEventsList = new ListBox();
            mEventsLbl = new Label();
            mVoicesLbl = new Label();
            mTextToSpeakLbl = new Label();
            splitContainer1 = new SplitContainer();
            mOutDeviceLbl = new Label();
            mOutputList = new ComboBox();
            mInsertSsmlBtn = new Button();
            mInsertSapiBtn = new Button();
            mInsertPlainBtn = new Button();
            mSpeedTrack = new TrackBar();
            mSpeedLbl = new Label();
            mVolumeLbl = new Label();
            mVolumeTrack = new TrackBar();
            mSaveBtn = new Button();
            mPlaySoundBtn = new Button();
            mXmlGroup = new GroupBox();
            mXmlDef = new RadioButton();
            mXmlNo = new RadioButton();
            mXmlYes = new RadioButton();
            mFormatList = new ComboBox();
            mFormatLbl = new Label();
            mOpenCPanelBtn = new Button();
            splitContainer1.Panel1.SuspendLayout();
            splitContainer1.Panel2.SuspendLayout();
            splitContainer1.SuspendLayout();
            ((ISupportInitialize)(mSpeedTrack)).BeginInit();
            ((ISupportInitialize)(mVolumeTrack)).BeginInit();
            mXmlGroup.SuspendLayout();
            SuspendLayout();
            // 
            // mVoicesList
            // 
            mVoicesList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            mVoicesList.FormattingEnabled = true;
            mVoicesList.Location = new Point(0, 16);
            mVoicesList.Name = "mVoicesList";
            mVoicesList.Size = new Size(640, 108);
            mVoicesList.TabIndex = 0;
            // 
            // mTextToSpeak
            // 
            mTextToSpeak.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            mTextToSpeak.Location = new Point(12, 25);
            mTextToSpeak.Multiline = true;
            mTextToSpeak.Name = "mTextToSpeak";
            mTextToSpeak.ScrollBars = ScrollBars.Vertical;
            mTextToSpeak.Size = new Size(640, 78);
            mTextToSpeak.TabIndex = 1;
            mTextToSpeak.Text = "This is a test of the current voice";
            // 
            // mSpeakBtn
            // 
            mSpeakBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            mSpeakBtn.Location = new Point(557, 109);
            mSpeakBtn.Name = "mSpeakBtn";
            mSpeakBtn.Size = new Size(95, 23);
            mSpeakBtn.TabIndex = 2;
            mSpeakBtn.Text = "Speak";
            mSpeakBtn.UseVisualStyleBackColor = true;
            mSpeakBtn.Click += new EventHandler(mSpeakBtn_Click);
            // 
            // mEventsList
            // 
            mEventsList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            mEventsList.FormattingEnabled = true;
            mEventsList.Location = new Point(0, 16);
            mEventsList.Name = "mEventsList";
            mEventsList.Size = new Size(640, 108);
            mEventsList.TabIndex = 3;
            // 
            // mEventsLbl
            // 
            mEventsLbl.AutoSize = true;
            mEventsLbl.Location = new Point(-3, 0);
            mEventsLbl.Name = "mEventsLbl";
            mEventsLbl.Size = new Size(40, 13);
            mEventsLbl.TabIndex = 4;
            mEventsLbl.Text = "Events";
            // 
            // mVoicesLbl
            // 
            mVoicesLbl.AutoSize = true;
            mVoicesLbl.Location = new Point(-3, 0);
            mVoicesLbl.Name = "mVoicesLbl";
            mVoicesLbl.Size = new Size(39, 13);
            mVoicesLbl.TabIndex = 5;
            mVoicesLbl.Text = "Voices";
            // 
            // mTextToSpeakLbl
            // 
            mTextToSpeakLbl.AutoSize = true;
            mTextToSpeakLbl.Location = new Point(12, 9);
            mTextToSpeakLbl.Name = "mTextToSpeakLbl";
            mTextToSpeakLbl.Size = new Size(72, 13);
            mTextToSpeakLbl.TabIndex = 6;
            mTextToSpeakLbl.Text = "Text to speak";
            // 
            // splitContainer1
            // 
            splitContainer1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            splitContainer1.IsSplitterFixed = true;
            splitContainer1.Location = new Point(12, 303);
            splitContainer1.Name = "splitContainer1";
            splitContainer1.Orientation = Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            splitContainer1.Panel1.Controls.Add(mVoicesLbl);
            splitContainer1.Panel1.Controls.Add(mVoicesList);
            // 
            // splitContainer1.Panel2
            // 
            splitContainer1.Panel2.Controls.Add(mEventsLbl);
            splitContainer1.Panel2.Controls.Add(mEventsList);
            splitContainer1.Size = new Size(640, 257);
            splitContainer1.SplitterDistance = 128;
            splitContainer1.TabIndex = 7;
            // 
            // mOutDeviceLbl
            // 
            mOutDeviceLbl.Location = new Point(12, 140);
            mOutDeviceLbl.Name = "mOutDeviceLbl";
            mOutDeviceLbl.Size = new Size(109, 18);
            mOutDeviceLbl.TabIndex = 8;
            mOutDeviceLbl.Text = "Output device";
            mOutDeviceLbl.TextAlign = ContentAlignment.TopRight;
            // 
            // mOutputList
            // 
            mOutputList.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            mOutputList.DropDownStyle = ComboBoxStyle.DropDownList;
            mOutputList.FormattingEnabled = true;
            mOutputList.Location = new Point(127, 137);
            mOutputList.Name = "mOutputList";
            mOutputList.Size = new Size(424, 21);
            mOutputList.TabIndex = 9;
            // 
            // mInsertSsmlBtn
            // 
            mInsertSsmlBtn.Location = new Point(234, 109);
            mInsertSsmlBtn.Name = "mInsertSsmlBtn";
            mInsertSsmlBtn.Size = new Size(105, 23);
            mInsertSsmlBtn.TabIndex = 10;
            mInsertSsmlBtn.Text = "Insert SSML Text";
            mInsertSsmlBtn.UseVisualStyleBackColor = true;
            mInsertSsmlBtn.Click += new EventHandler(mInsertSsmlBtn_Click);
            // 
            // mInsertSapiBtn
            // 
            mInsertSapiBtn.Location = new Point(123, 109);
            mInsertSapiBtn.Name = "mInsertSapiBtn";
            mInsertSapiBtn.Size = new Size(105, 23);
            mInsertSapiBtn.TabIndex = 11;
            mInsertSapiBtn.Text = "Insert SAPI Text";
            mInsertSapiBtn.UseVisualStyleBackColor = true;
            mInsertSapiBtn.Click += new EventHandler(mInsertSapiBtn_Click);
            // 
            // mInsertPlainBtn
            // 
            mInsertPlainBtn.Location = new Point(12, 109);
            mInsertPlainBtn.Name = "mInsertPlainBtn";
            mInsertPlainBtn.Size = new Size(105, 23);
            mInsertPlainBtn.TabIndex = 12;
            mInsertPlainBtn.Text = "Insert Plain Text";
            mInsertPlainBtn.UseVisualStyleBackColor = true;
            mInsertPlainBtn.Click += new EventHandler(mInsertPlainBtn_Click);
            // 
            // mSpeedTrack
            // 
            mSpeedTrack.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            mSpeedTrack.LargeChange = 2;
            mSpeedTrack.Location = new Point(12, 204);
            mSpeedTrack.Minimum = -10;
            mSpeedTrack.Name = "mSpeedTrack";
            mSpeedTrack.Size = new Size(501, 45);
            mSpeedTrack.TabIndex = 13;
            mSpeedTrack.Scroll += new EventHandler(mSpeedTrack_Scroll);
            // 
            // mSpeedLbl
            // 
            mSpeedLbl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            mSpeedLbl.Location = new Point(12, 188);
            mSpeedLbl.Name = "mSpeedLbl";
            mSpeedLbl.Size = new Size(501, 13);
            mSpeedLbl.TabIndex = 14;
            mSpeedLbl.Text = "Speed (0)";
            mSpeedLbl.TextAlign = ContentAlignment.TopCenter;
            // 
            // mVolumeLbl
            // 
            mVolumeLbl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            mVolumeLbl.Location = new Point(12, 236);
            mVolumeLbl.Name = "mVolumeLbl";
            mVolumeLbl.Size = new Size(501, 13);
            mVolumeLbl.TabIndex = 16;
            mVolumeLbl.Text = "Volume (80)";
            mVolumeLbl.TextAlign = ContentAlignment.TopCenter;
            // 
            // mVolumeTrack
            // 
            mVolumeTrack.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            mVolumeTrack.LargeChange = 2;
            mVolumeTrack.Location = new Point(12, 252);
            mVolumeTrack.Maximum = 100;
            mVolumeTrack.Name = "mVolumeTrack";
            mVolumeTrack.Size = new Size(501, 45);
            mVolumeTrack.TabIndex = 15;
            mVolumeTrack.TickFrequency = 5;
            mVolumeTrack.Value = 80;
            mVolumeTrack.Scroll += new EventHandler(mVolumeTrack_Scroll);
            // 
            // mSaveBtn
            // 
            mSaveBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            mSaveBtn.Location = new Point(456, 109);
            mSaveBtn.Name = "mSaveBtn";
            mSaveBtn.Size = new Size(95, 23);
            mSaveBtn.TabIndex = 17;
            mSaveBtn.Text = "Save as WAV...";
            mSaveBtn.UseVisualStyleBackColor = true;
            mSaveBtn.Click += new EventHandler(mSaveBtn_Click);
            // 
            // mPlaySoundBtn
            // 
            mPlaySoundBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            mPlaySoundBtn.Location = new Point(355, 109);
            mPlaySoundBtn.Name = "mPlaySoundBtn";
            mPlaySoundBtn.Size = new Size(95, 23);
            mPlaySoundBtn.TabIndex = 18;
            mPlaySoundBtn.Text = "Play Sound";
            mPlaySoundBtn.UseVisualStyleBackColor = true;
            mPlaySoundBtn.Click += new EventHandler(mPlaySoundBtn_Click);
            // 
            // mXmlGroup
            // 
            mXmlGroup.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            mXmlGroup.Controls.Add(mXmlDef);
            mXmlGroup.Controls.Add(mXmlNo);
            mXmlGroup.Controls.Add(mXmlYes);
            mXmlGroup.Location = new Point(519, 188);
            mXmlGroup.Name = "mXmlGroup";
            mXmlGroup.Size = new Size(132, 108);
            mXmlGroup.TabIndex = 19;
            mXmlGroup.TabStop = false;
            mXmlGroup.Text = "XML";
            // 
            // mXmlDef
            // 
            mXmlDef.AutoSize = true;
            mXmlDef.Checked = true;
            mXmlDef.Location = new Point(6, 65);
            mXmlDef.Name = "mXmlDef";
            mXmlDef.Size = new Size(59, 17);
            mXmlDef.TabIndex = 2;
            mXmlDef.TabStop = true;
            mXmlDef.Text = "Default";
            mXmlDef.UseVisualStyleBackColor = true;
            // 
            // mXmlNo
            // 
            mXmlNo.AutoSize = true;
            mXmlNo.Location = new Point(6, 42);
            mXmlNo.Name = "mXmlNo";
            mXmlNo.Size = new Size(99, 17);
            mXmlNo.TabIndex = 1;
            mXmlNo.Text = "Text is not XML";
            mXmlNo.UseVisualStyleBackColor = true;
            // 
            // mXmlYes
            // 
            mXmlYes.AutoSize = true;
            mXmlYes.Location = new Point(6, 19);
            mXmlYes.Name = "mXmlYes";
            mXmlYes.Size = new Size(81, 17);
            mXmlYes.TabIndex = 0;
            mXmlYes.Text = "Text is XML";
            mXmlYes.UseVisualStyleBackColor = true;
            // 
            // mFormatList
            // 
            mFormatList.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            mFormatList.DropDownStyle = ComboBoxStyle.DropDownList;
            mFormatList.FormattingEnabled = true;
            mFormatList.Location = new Point(127, 164);
            mFormatList.Name = "mFormatList";
            mFormatList.Size = new Size(424, 21);
            mFormatList.TabIndex = 21;
            // 
            // mFormatLbl
            // 
            mFormatLbl.Location = new Point(12, 167);
            mFormatLbl.Name = "mFormatLbl";
            mFormatLbl.Size = new Size(109, 18);
            mFormatLbl.TabIndex = 20;
            mFormatLbl.Text = "Output format";
            mFormatLbl.TextAlign = ContentAlignment.TopRight;
            // 
            // mOpenCPanelBtn
            // 
            mOpenCPanelBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            mOpenCPanelBtn.Location = new Point(557, 135);
            mOpenCPanelBtn.Name = "mOpenCPanelBtn";
            mOpenCPanelBtn.Size = new Size(95, 50);
            mOpenCPanelBtn.TabIndex = 22;
            mOpenCPanelBtn.Text = "Open speech control panel";
            mOpenCPanelBtn.UseVisualStyleBackColor = true;
            mOpenCPanelBtn.Click += new EventHandler(mOpenCPanelBtn_Click);
            // 
            // TestForm
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(664, 572);
            Controls.Add(mOpenCPanelBtn);
            Controls.Add(mFormatList);
            Controls.Add(mFormatLbl);
            Controls.Add(mXmlGroup);
            Controls.Add(mPlaySoundBtn);
            Controls.Add(mSaveBtn);
            Controls.Add(mVolumeLbl);
            Controls.Add(mVolumeTrack);
            Controls.Add(mSpeedLbl);
            Controls.Add(mSpeedTrack);
            Controls.Add(mInsertPlainBtn);
            Controls.Add(mInsertSapiBtn);
            Controls.Add(mInsertSsmlBtn);
            Controls.Add(mOutputList);
            Controls.Add(mOutDeviceLbl);
            Controls.Add(splitContainer1);
            Controls.Add(mTextToSpeakLbl);
            Controls.Add(mSpeakBtn);
            Controls.Add(mTextToSpeak);
            Icon = ((Icon)(resources.GetObject("$this.Icon")));
            MinimumSize = new Size(680, 550);
            Name = "TestForm";
            Text = "SAPI5 Test";
            Load += new EventHandler(TestForm_Load);
            splitContainer1.Panel1.ResumeLayout(false);
            splitContainer1.Panel1.PerformLayout();
            splitContainer1.Panel2.ResumeLayout(false);
            splitContainer1.Panel2.PerformLayout();
            splitContainer1.ResumeLayout(false);
            ((ISupportInitialize)(mSpeedTrack)).EndInit();
            ((ISupportInitialize)(mVolumeTrack)).EndInit();
            mXmlGroup.ResumeLayout(false);
            mXmlGroup.PerformLayout();
            ResumeLayout(false);
            PerformLayout();

        }

        #endregion

        #region SAPI Events

        private void mCurrentVoice_Sentence(int StreamNumber, object StreamPosition, int CharacterPosition, int Length)
        {
            mEventsList.Items.Add(mI18n["Sentence"] + " (" + mI18n["Start"] + ": " + CharacterPosition + ", " + mI18n["Length"] + ": " + Length + ")");
            // Selecting the newest item scrolls it into view, and resetting to -1 removes the
            // highlight again.
            mEventsList.SelectedIndex = mEventsList.Items.Count - 1;
            mEventsList.SelectedIndex = -1;
        }

        /// <summary>
        /// Subscribed in TestForm_Load, but it adds nothing, so viseme events leave the events list
        /// unchanged.
        /// </summary>
        private void mCurrentVoice_Viseme(int StreamNumber, object StreamPosition, int Duration, SpeechVisemeType NextVisemeId, SpeechVisemeFeature Feature, SpeechVisemeType CurrentVisemeId)
        {
        }

        /// <summary>
        /// Undoes the disabling done in mSpeakBtn_Click, so this set of controls must match that
        /// one.
        /// </summary>
        private void mCurrentVoice_EndStream(int StreamNumber, object StreamPosition)
        {
            // Enable all controls
            this.mVoicesList.Enabled = true;
            this.mInsertPlainBtn.Enabled = true;
            this.mInsertSapiBtn.Enabled = true;
            this.mInsertSsmlBtn.Enabled = true;
            this.mOutputList.Enabled = true;
            this.mOutDeviceLbl.Enabled = true;
            this.mSpeedTrack.Enabled = true;
            this.mSpeedLbl.Enabled = true;
            this.mVolumeTrack.Enabled = true;
            this.mVolumeLbl.Enabled = true;
            this.mSaveBtn.Enabled = true;
            this.mPlaySoundBtn.Enabled = true;
            this.mXmlGroup.Enabled = true;
            this.mFormatLbl.Enabled = true;
            this.mFormatList.Enabled = true;
            this.mOpenCPanelBtn.Enabled = true;

            mSpeakBtn.Text = mI18n["mSpeakBtn"];

            mEventsList.Items.Add(mI18n["EndStream"]);
            mEventsList.SelectedIndex = mEventsList.Items.Count - 1;
            mEventsList.SelectedIndex = -1;
            // Clears the word selection left behind by the Word handler.
            mTextToSpeak.Select(0, 0);
        }

        private void mCurrentVoice_StartStream(int StreamNumber, object StreamPosition)
        {
            mEventsList.Items.Add(mI18n["StartStream"]);
            mEventsList.SelectedIndex = mEventsList.Items.Count - 1;
            mEventsList.SelectedIndex = -1;
        }

        private void mCurrentVoice_Phoneme(int StreamNumber, object StreamPosition, int Duration, short NextPhoneId, SpeechVisemeFeature Feature, short CurrentPhoneId)
        {
            // Logs only the event name; the phone ids and duration are not shown.
            mEventsList.Items.Add(mI18n["Phoneme"]);
            mEventsList.SelectedIndex = mEventsList.Items.Count - 1;
            mEventsList.SelectedIndex = -1;
        }

        private void mCurrentVoice_Word(int StreamNumber, object StreamPosition, int CharacterPosition, int Length)
        {
            // The position and length index into the text given to Speak, which is
            // mTextToSpeak.Text; for "This is a test", the second word gives start 5 and length 2,
            // selecting "is". Refresh repaints the box at once so the highlight follows the
            // speech.
            mTextToSpeak.Select(CharacterPosition, Length);
            mTextToSpeak.ScrollToCaret();
            mTextToSpeak.Refresh();

            mEventsList.Items.Add(mI18n["Word"] + " (" + mI18n["Start"] + ": " + CharacterPosition + ", " + mI18n["Length"] + " : " + Length + ")");
            mEventsList.SelectedIndex = mEventsList.Items.Count - 1;
            mEventsList.SelectedIndex = -1;

        }

        #endregion

        #region Events

        private void TestForm_Load(object sender, EventArgs e)
        {
            try
            {
                // Created before the voice because the catch block below looks up its message box
                // title through it.
                mI18n = new I18N(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Languages"));

                mCurrentVoice = new SpVoice();
                mCurrentVoice.Word += new _ISpeechVoiceEvents_WordEventHandler(mCurrentVoice_Word);
                mCurrentVoice.Sentence += new _ISpeechVoiceEvents_SentenceEventHandler(mCurrentVoice_Sentence);
                mCurrentVoice.Phoneme += new _ISpeechVoiceEvents_PhonemeEventHandler(mCurrentVoice_Phoneme);
                mCurrentVoice.Viseme += new _ISpeechVoiceEvents_VisemeEventHandler(mCurrentVoice_Viseme);
                mCurrentVoice.StartStream += new _ISpeechVoiceEvents_StartStreamEventHandler(mCurrentVoice_StartStream);
                mCurrentVoice.EndStream += new _ISpeechVoiceEvents_EndStreamEventHandler(mCurrentVoice_EndStream);

                // AddTokens returns -1 when no description matches the current voice, leaving the
                // list with no selection; a later Speak would then index mVoices with -1 and end
                // in its error box.
                mVoicesList.SelectedIndex = AddTokens(mCurrentVoice.GetVoices("", ""), mVoices, mVoicesList.Items, mCurrentVoice.Voice);
                mOutputList.SelectedIndex = AddTokens(mCurrentVoice.GetAudioOutputs("", ""), mOutputs, mOutputList.Items, mCurrentVoice.AudioOutput);
                // The list holds every name of SpeechAudioFormatType, and the current stream
                // format is selected by matching its name as a string.
                mFormatList.Items.AddRange(Enum.GetNames(typeof(SpeechAudioFormatType)));
                mFormatList.SelectedItem = mCurrentVoice.AudioOutputStream.Format.Type.ToString();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, mI18n["Error"], MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Disables every control, including nested ones, so the form can no longer be used
                // after a failed start.
                DisableAll(this);
            }
        }

        /// <summary>
        /// Adds each token to the list and its description to the items, in the same order, and
        /// returns the index of the one described as the current token.
        /// </summary>
        private static int AddTokens(IEnumerable tokens, List<ISpeechObjectToken> list, IList items, ISpeechObjectToken current)
        {
            int selected = -1;
            foreach (ISpeechObjectToken token in tokens)
            {
                // Tokens are matched by description text, not identity; if several share the
                // current description, the last one wins. For tokens A, B, C with B current,
                // selected becomes 1, because list.Count is 1 before B is added.
                if (token.GetDescription(0) == current.GetDescription(0))
                {
                    selected = list.Count;
                }
                list.Add(token);
                items.Add(token.GetDescription(0));
            }
            return selected;
        }

        private void mSpeakBtn_Click(object sender, EventArgs e)
        {
            // The button toggles: while speaking it stops, otherwise it starts.
            if (mCurrentVoice.Status.RunningState == SpeechRunState.SRSEIsSpeaking)
            {
                // Speaking an empty string with the purge flag discards the speech in progress.
                mCurrentVoice.Speak("", SpeechVoiceSpeakFlags.SVSFlagsAsync | SpeechVoiceSpeakFlags.SVSFPurgeBeforeSpeak);
                return;
            }

            try
            {
                mEventsList.Items.Clear();
                // The selected indices are mapped through the parallel token lists and cast to the
                // concrete token class that the properties take.
                mCurrentVoice.AudioOutput = (SpObjectToken)mOutputs[mOutputList.SelectedIndex];
                mCurrentVoice.Voice = (SpObjectToken)mVoices[mVoicesList.SelectedIndex];
                mCurrentVoice.Rate = mSpeedTrack.Value;
                mCurrentVoice.Volume = mVolumeTrack.Value;

                try
                {
                    SpAudioFormat af = new SpAudioFormatClass();
                    // With no format selected, Items[-1] throws ArgumentOutOfRangeException, which
                    // derives from ArgumentException; the catch below swallows it and keeps the
                    // previous format.
                    af.Type = (SpeechAudioFormatType)Enum.Parse(typeof(SpeechAudioFormatType), mFormatList.Items[mFormatList.SelectedIndex].ToString());
                    mCurrentVoice.AudioOutputStream.Format = af;
                }
                catch (ArgumentException)
                {
                }

                // "Text is XML" passes SVSFIsXML, "Text is not XML" passes SVSFIsNotXML, and
                // Default adds neither flag. The async flag makes the call return at once while
                // events arrive.
                mCurrentVoice.Speak(mTextToSpeak.Text, SpeechVoiceSpeakFlags.SVSFlagsAsync |
                      (mXmlYes.Checked ? SpeechVoiceSpeakFlags.SVSFIsXML :
                      (mXmlNo.Checked ? SpeechVoiceSpeakFlags.SVSFIsNotXML : 0)));
                mTextToSpeak.Focus();

                // These stay disabled until EndStream turns them back on.
                mVoicesList.Enabled = false;
                mInsertPlainBtn.Enabled = false;
                mInsertSapiBtn.Enabled = false;
                mInsertSsmlBtn.Enabled = false;
                mOutputList.Enabled = false;
                mOutDeviceLbl.Enabled = false;
                mSpeedTrack.Enabled = false;
                mSpeedLbl.Enabled = false;
                mVolumeTrack.Enabled = false;
                mVolumeLbl.Enabled = false;
                mSaveBtn.Enabled = false;
                mPlaySoundBtn.Enabled = false;
                mXmlGroup.Enabled = false;
                mFormatLbl.Enabled = false;
                mFormatList.Enabled = false;
                mOpenCPanelBtn.Enabled = false;

                // The next click finds the voice speaking and takes the purge branch above.
                mSpeakBtn.Text = mI18n["Stop"];
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, mI18n["Error"], MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Recurses depth first, so controls nested in the split panels and the XML group are
        /// disabled as well.
        /// </summary>
        private void DisableAll(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                c.Enabled = false;
                DisableAll(c);
            }
        }

        private void mInsertPlainBtn_Click(object sender, EventArgs e)
        {
            mTextToSpeak.Text = mI18n["mTextToSpeak"];
        }

        private void mInsertSapiBtn_Click(object sender, EventArgs e)
        {
            // The whole embedded resource is read into memory and decoded as UTF-8; the name must
            // match the manifest resource name exactly.
            using (var st = Assembly.GetExecutingAssembly().GetManifestResourceStream("SAPI5Test.Resources.demo-sapi.xml"))
            {
                var br = new BinaryReader(st);
                mTextToSpeak.Text = Encoding.UTF8.GetString(br.ReadBytes((Int32)st.Length));
            }
        }

        private void mInsertSsmlBtn_Click(object sender, EventArgs e)
        {
            using (var st = Assembly.GetExecutingAssembly().GetManifestResourceStream("SAPI5Test.Resources.demo.xml"))
            {
                var br = new BinaryReader(st);
                mTextToSpeak.Text = Encoding.UTF8.GetString(br.ReadBytes((Int32)st.Length));
            }
        }

        private void mSpeedTrack_Scroll(object sender, EventArgs e)
        {
            // Built from the label key plus the current value; a value of -3 gives the label text
            // followed by " (-3)".
            this.mSpeedLbl.Text = mI18n["mSpeedLbl"] + " (" + mSpeedTrack.Value + ")";
        }

        private void mVolumeTrack_Scroll(object sender, EventArgs e)
        {
            this.mVolumeLbl.Text = mI18n["mVolumeLbl"] + " (" + mVolumeTrack.Value + ")";
        }

        private void mSaveBtn_Click(object sender, EventArgs e)
        {
            try
            {
                mEventsList.Items.Clear();
                var outputFile = new SpFileStream();
                // The same desktop file name is created for writing on every save, replacing the
                // previous output.
                outputFile.Open(Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory) + @"\clarosapi5test.wav", SpeechStreamFileMode.SSFMCreateForWrite, false);
                try
                {
                    // The file stream replaces the audio output stream, so speech is rendered into
                    // the file instead of a device.
                    mCurrentVoice.AudioOutputStream = outputFile;
                    mCurrentVoice.Voice = (SpObjectToken)mVoices[mVoicesList.SelectedIndex];
                    mCurrentVoice.Rate = mSpeedTrack.Value;
                    mCurrentVoice.Volume = mVolumeTrack.Value;

                    // No async flag is passed, so Speak returns only after rendering ends and the
                    // file is complete before Close.
                    mCurrentVoice.Speak(mTextToSpeak.Text,
                          mXmlYes.Checked ? SpeechVoiceSpeakFlags.SVSFIsXML :
                          (mXmlNo.Checked ? SpeechVoiceSpeakFlags.SVSFIsNotXML : 0));
                }
                finally
                {
                    // Closing in finally releases the file even when speaking fails.
                    outputFile.Close();
                }
                MessageBox.Show(mI18n["WavFileComplete"], mI18n["TestForm"], MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Starting a process on the file path opens the WAV file in the program associated
                // with it.
                Process.Start(Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory) + @"\clarosapi5test.wav");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, mI18n["Error"], MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void mPlaySoundBtn_Click(object sender, EventArgs e)
        {
            using (var st = Assembly.GetExecutingAssembly().GetManifestResourceStream("SAPI5Test.Resources.tada.wav"))
            {
                var sp = new SoundPlayer(st);
                // Load reads the whole resource before the stream is disposed, and Play then plays
                // it asynchronously from memory.
                sp.Load();
                sp.Play();
            }
        }

        private void mOpenCPanelBtn_Click(object sender, EventArgs e)
        {
            try
            {
                // Try to open the SysWow64\sapi.cpl since we are generally more interested in 32-bit here
                if (File.Exists(Environment.GetFolderPath(System.Environment.SpecialFolder.System) + @"\..\SysWow64\Speech\SpeechUX\sapi.cpl"))
                {
                    Process.Start(Environment.GetFolderPath(System.Environment.SpecialFolder.System) + @"\..\SysWow64\Speech\SpeechUX\sapi.cpl");
                }
                else if (File.Exists(Environment.GetFolderPath(System.Environment.SpecialFolder.System) + @"\Speech\SpeechUX\sapi.cpl"))
                {
                    Process.Start(Environment.GetFolderPath(System.Environment.SpecialFolder.System) + @"\Speech\SpeechUX\sapi.cpl");
                }
                else
                {
                    // This last path is not checked, so if it is missing the Process.Start failure
                    // goes to the catch below.
                    Process.Start(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonProgramFiles) + @"\Microsoft Shared\Speech\sapi.cpl");
                }
            }
            catch
            {
                // This message is a fixed English text and is not looked up in mI18n.
                MessageBox.Show("Error: The speech control panel cannot be opened.  The file may be missing or in an unexpected location.", @"Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        #endregion
    }
}
