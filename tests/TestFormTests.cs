/*
 * Tests drive the form the way a user would, by clicking its buttons and setting its controls, and
 * then check what it shows. Every test body runs on one static STA thread through WithForm, which
 * builds the form under a Windows Forms synchronization context so that events posted by the voice
 * arrive on that thread while PumpUntil pumps messages. A timer closes each message box the form
 * opens and records its caption and text in mMessages for the assertions. Find, Events and Words
 * read controls by name, and the Speak helper clicks Speak and waits for EndStream. One test runs
 * this assembly's Main in a process of its own.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests show forms, one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SAPI5Test.Tests
{
    public class TestFormTests
    {
        private TestForm mForm;
        private readonly List<string> mMessages = new List<string>();

        /// <summary>
        /// One thread runs every test, as the program's one UI thread runs the form: the
        /// synchronization context that the voice posts its events to belongs to that thread.
        /// </summary>
        private static readonly BlockingCollection<Action> sUiThread = StartUiThread();

        /// <summary>
        /// The consumer loop never ends, as nothing calls CompleteAdding; the thread is a
        /// background thread, so it does not keep the test process alive.
        /// </summary>
        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                foreach (var test in work.GetConsumingEnumerable())
                {
                    test();
                }
            }) { IsBackground = true };
            // The apartment state has to be set before Start, or SetApartmentState throws.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        /// <summary>
        /// Runs the test with the form started as Program starts it, and closes each message box
        /// it shows, keeping its caption and text.
        /// </summary>
        private void WithForm(Action test)
        {
            Exception failure = null;
            var done = new ManualResetEvent(false);
            sUiThread.Add(() =>
            {
                try
                {
                    // This is set before the form is built, so a voice created from here on
                    // captures this context and posts its events to this thread.
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    using (mForm = new TestForm())
                    using (var closer = new System.Windows.Forms.Timer { Interval = 100 })
                    {
                        // Every 100 ms, each open form other than the test form is taken as a
                        // message box. Its text comes from the private field msgbox_text, and the
                        // null-conditional call leaves the text empty where that field is absent.
                        // ToList copies the forms first, because Close changes
                        // Application.OpenForms during the loop.
                        closer.Tick += (s, e) =>
                        {
                            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f != mForm).ToList())
                            {
                                mMessages.Add(box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box));
                                box.Close();
                            }
                        };
                        closer.Start();
                        mForm.Show();
                        Application.DoEvents();
                        test();
                    }
                }
                catch (Exception ex)
                {
                    // The exception is kept and rethrown on the calling thread. done is set after
                    // the catch, so the waiting thread resumes whether or not the test failed.
                    failure = ex;
                }
                done.Set();
            });
            done.WaitOne();
            if (failure != null)
            {
                // Capture and Throw keep the original stack trace of the failure.
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        private T Find<T>(string name) where T : Control
        {
            // Single throws when no control, or more than one, has the name, so a renamed control
            // fails the test at once.
            return (T)All(mForm).Single(c => c.Name == name);
        }

        private List<string> Events
        {
            get { return Find<ListBox>("mEventsList").Items.Cast<string>().ToList(); }
        }

        /// <summary>
        /// Each pass pumps messages so that posted voice events reach the form. At the time limit
        /// it gives up silently, and the caller's following assertions then report the failure.
        /// </summary>
        private static void PumpUntil(Func<bool> done, int milliseconds = 15000)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Clicks Speak and waits for the stream to end; stops it at the word given, if any.
        /// </summary>
        private void Speak(string stopAt = null)
        {
            var speak = Find<Button>("mSpeakBtn");
            speak.PerformClick();
            // While it speaks, the button reads Stop and the voice and speed controls are
            // disabled; a second click stops the stream.
            Assert.Equal("Stop", speak.Text);
            Assert.False(Find<ListBox>("mVoicesList").Enabled);
            Assert.False(Find<TrackBar>("mSpeedTrack").Enabled);
            if (stopAt != null)
            {
                PumpUntil(() => Events.Contains(stopAt));
                speak.PerformClick();
            }
            PumpUntil(() => speak.Text == "Speak");
            // Even a stopped stream must end with EndStream, after which every control is enabled
            // again.
            Assert.Equal("EndStream", Events.Last());
            Assert.All(All(mForm), c => Assert.True(c.Enabled, c.Name));
        }

        private static IEnumerable<Control> All(Control parent)
        {
            // It recurses so that nested controls are found. Each child comes after its own
            // descendants, and the parent passed in is not included.
            return parent.Controls.Cast<Control>().SelectMany(c => All(c).Concat(new[] { c }));
        }

        private List<string> Words()
        {
            return Events.Where(e => e.StartsWith("Word")).ToList();
        }

        [Fact]
        public void StartFillsTheListsAndSelectsTheVoiceInUse()
        {
            WithForm(() =>
            {
                Assert.Equal("SAPI5 Test", mForm.Text);
                Assert.NotNull(mForm.Icon);
                var voices = Find<ListBox>("mVoicesList");
                Assert.Equal(2, voices.Items.Count);
                Assert.Equal(0, voices.SelectedIndex);
                Assert.Equal(0, Find<ComboBox>("mOutputList").SelectedIndex);
                Assert.Equal("SAFT22kHz16BitMono", Find<ComboBox>("mFormatList").SelectedItem);
                Assert.Empty(mMessages);
            });
        }

        [Fact]
        public void SpeakRaisesTheEventsOfEachWordAndSentence()
        {
            WithForm(() =>
            {
                Speak();
                Assert.Equal("StartStream", Events.First());
                Assert.Contains("Sentence (Start: 0, Length: 35)", Events);
                // The default text "This is a test of the current voice" has eight words;
                // "current", for example, starts at index 22 with length 7, and the sentence spans
                // all 35 characters. Zip pairs each start with its length, in the form's "Length
                // :" wording.
                Assert.Equal(new[] { 0, 5, 8, 10, 15, 18, 22, 30 }.Zip(new[] { 4, 2, 1, 4, 2, 3, 7, 5 }, (s, l) => "Word (Start: " + s + ", Length : " + l + ")"), Words());
            });
        }

        [Fact]
        public void StopEndsTheStreamBeforeItsLastWord()
        {
            WithForm(() =>
            {
                // Stopping at the second word purges the voice, which skips straight to the
                // EndStream cue, so the last word at index 30 is never reported.
                Speak("Word (Start: 5, Length : 2)");
                Assert.DoesNotContain("Word (Start: 30, Length : 5)", Events);
            });
        }

        [Fact]
        public void InsertButtonsPutTheirTextsAndXmlSpeaksOnlyTheWordsBetweenTags()
        {
            WithForm(() =>
            {
                var text = Find<TextBox>("mTextToSpeak");
                Find<Button>("mInsertSapiBtn").PerformClick();
                Assert.StartsWith("<volume", text.Text);
                text.Text = "";
                Find<Button>("mInsertPlainBtn").PerformClick();
                Assert.Equal("This is a test of the current voice", text.Text);
                Find<Button>("mInsertSsmlBtn").PerformClick();
                Assert.Contains("<speak version=\"1.0\"", text.Text);

                Find<RadioButton>("mXmlYes").Checked = true;
                Speak();
                var words = Words();
                Assert.NotEmpty(words);
                foreach (var word in words)
                {
                    // Splitting on spaces makes the third field the start followed by a comma,
                    // such as "5,".
                    int start = int.Parse(word.Split(' ')[2].TrimEnd(','));
                    // Equal counts of '<' and '>' before a word's start mean that the word lies
                    // outside any tag.
                    Assert.Equal(text.Text.Take(start).Count(c => c == '<'), text.Text.Take(start).Count(c => c == '>'));
                }
            });
        }

        [Fact]
        public void SpeedAndVolumeTracksShowTheirValues()
        {
            WithForm(() =>
            {
                // Setting Value does not raise Scroll, so OnScroll is invoked by reflection to
                // update the labels as a drag would.
                var scroll = typeof(TrackBar).GetMethod("OnScroll", BindingFlags.NonPublic | BindingFlags.Instance);
                var speed = Find<TrackBar>("mSpeedTrack");
                speed.Value = 5;
                scroll.Invoke(speed, new object[] { EventArgs.Empty });
                Assert.Equal("Speed (5)", Find<Label>("mSpeedLbl").Text);
                var volume = Find<TrackBar>("mVolumeTrack");
                volume.Value = 40;
                scroll.Invoke(volume, new object[] { EventArgs.Empty });
                Assert.Equal("Volume (40)", Find<Label>("mVolumeLbl").Text);
            });
        }

        [Fact]
        public void SaveWritesAWavFileThatGrowsWithTheText()
        {
            WithForm(() =>
            {
                var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "clarosapi5test.wav");
                // A save that fails after the file is opened leaves it free for the next one.
                Find<ListBox>("mVoicesList").SelectedIndex = -1;
                // With no voice selected this first save fails, so only the two later saves
                // produce the completion message counted below.
                Find<Button>("mSaveBtn").PerformClick();
                Find<ListBox>("mVoicesList").SelectedIndex = 0;
                Find<Button>("mSaveBtn").PerformClick();
                var shortSize = new FileInfo(file).Length;
                Find<TextBox>("mTextToSpeak").Text += " and a longer one";
                Find<Button>("mSaveBtn").PerformClick();
                var bytes = File.ReadAllBytes(file);
                Assert.True(bytes.Length > shortSize);
                Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
                // The RIFF size field holds the file length less its first 8 bytes; with the
                // 44-byte header this equals 36 plus the data size.
                Assert.Equal(bytes.Length - 8, BitConverter.ToInt32(bytes, 4));
                Assert.Equal(2, mMessages.Count(m => m == "SAPI5 Test: The WAV file is complete."));
            });
        }

        /// <summary>
        /// Clicks Play Sound and lets the form run on for a second, in a process of its own: unlike
        /// the test host, the program ends on an exception in another thread.
        /// </summary>
        public static int Main()
        {
            // The process returns 0 only if the form survives its Play Sound click and a second of
            // message pumping. An exception on another thread ends the process first, with a
            // nonzero code.
            var tests = new TestFormTests();
            tests.WithForm(() =>
            {
                tests.Find<Button>("mPlaySoundBtn").PerformClick();
                PumpUntil(() => false, 1000);
            });
            return 0;
        }

        [Fact]
        public void PlaySoundKeepsTheProgramRunning()
        {
            // This runs the test assembly itself under mono, so the Main above is its entry point.
            using (var program = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(TestFormTests).Assembly.Location + "\"") { UseShellExecute = false }))
            {
                program.WaitForExit();
                Assert.Equal(0, program.ExitCode);
            }
        }

        [Fact]
        public void OpenControlPanelReportsAMissingPanel()
        {
            WithForm(() =>
            {
                Find<Button>("mOpenCPanelBtn").PerformClick();
                // The caption is "Error" and the text itself starts with "Error: ", hence the
                // doubled word.
                Assert.Equal(new[] { "Error: Error: The speech control panel cannot be opened.  The file may be missing or in an unexpected location." }, mMessages);
            });
        }

        [Fact]
        public void SpeakWithNoVoiceSelectedShowsAnErrorAndStartsNoSpeech()
        {
            WithForm(() =>
            {
                Find<ListBox>("mVoicesList").SelectedIndex = -1;
                var speak = Find<Button>("mSpeakBtn");
                speak.PerformClick();
                Assert.Single(mMessages, m => m.StartsWith("Error: "));
                Assert.Equal("Speak", speak.Text);
                // Pumping for half a second gives any posted voice event time to arrive; the
                // assertion below requires that none did.
                PumpUntil(() => false, 500);
                Assert.Empty(Events);
            });
        }
    }
}
