// Stand-in for SAPI 5's COM interop (SpeechLib), which does not exist off Windows. It is no speech
// engine, and holds only the types and members that the form uses, under SAPI's names. A voice
// finds the sentences and words of the text it is given and raises the voice events for them,
// paced as speech would be on its audio output device, which plays nothing. Into a file stream it
// writes a WAV file with a tone for each word.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SpeechLib
{
    public enum SpeechAudioFormatType
    {
        SAFTDefault = -1,
        SAFT8kHz8BitMono = 4, SAFT8kHz8BitStereo, SAFT8kHz16BitMono, SAFT8kHz16BitStereo,
        SAFT11kHz8BitMono, SAFT11kHz8BitStereo, SAFT11kHz16BitMono, SAFT11kHz16BitStereo,
        SAFT12kHz8BitMono, SAFT12kHz8BitStereo, SAFT12kHz16BitMono, SAFT12kHz16BitStereo,
        SAFT16kHz8BitMono, SAFT16kHz8BitStereo, SAFT16kHz16BitMono, SAFT16kHz16BitStereo,
        SAFT22kHz8BitMono, SAFT22kHz8BitStereo, SAFT22kHz16BitMono, SAFT22kHz16BitStereo,
        SAFT24kHz8BitMono, SAFT24kHz8BitStereo, SAFT24kHz16BitMono, SAFT24kHz16BitStereo,
        SAFT32kHz8BitMono, SAFT32kHz8BitStereo, SAFT32kHz16BitMono, SAFT32kHz16BitStereo,
        SAFT44kHz8BitMono, SAFT44kHz8BitStereo, SAFT44kHz16BitMono, SAFT44kHz16BitStereo,
        SAFT48kHz8BitMono, SAFT48kHz8BitStereo, SAFT48kHz16BitMono, SAFT48kHz16BitStereo
    }

    public enum SpeechVoiceSpeakFlags
    {
        SVSFlagsAsync = 1,
        SVSFPurgeBeforeSpeak = 2,
        SVSFIsXML = 8,
        SVSFIsNotXML = 16
    }

    public enum SpeechRunState
    {
        SRSEDone = 1,
        SRSEIsSpeaking = 2
    }

    public enum SpeechStreamFileMode
    {
        SSFMCreateForWrite = 3
    }

    public enum SpeechVisemeType
    {
        SVP_0 = 0
    }

    public enum SpeechVisemeFeature
    {
        SVF_None = 0
    }

    public delegate void _ISpeechVoiceEvents_WordEventHandler(int StreamNumber, object StreamPosition, int CharacterPosition, int Length);
    public delegate void _ISpeechVoiceEvents_SentenceEventHandler(int StreamNumber, object StreamPosition, int CharacterPosition, int Length);
    public delegate void _ISpeechVoiceEvents_PhonemeEventHandler(int StreamNumber, object StreamPosition, int Duration, short NextPhoneId, SpeechVisemeFeature Feature, short CurrentPhoneId);
    public delegate void _ISpeechVoiceEvents_VisemeEventHandler(int StreamNumber, object StreamPosition, int Duration, SpeechVisemeType NextVisemeId, SpeechVisemeFeature Feature, SpeechVisemeType CurrentVisemeId);
    public delegate void _ISpeechVoiceEvents_StartStreamEventHandler(int StreamNumber, object StreamPosition);
    public delegate void _ISpeechVoiceEvents_EndStreamEventHandler(int StreamNumber, object StreamPosition);

    public interface ISpeechObjectToken
    {
        string GetDescription(int Locale);
    }

    /// <summary>
    /// A voice or an audio output. A voice speaks its words as tones of its own pitch.
    /// </summary>
    public class SpObjectToken : ISpeechObjectToken
    {
        private readonly string mDescription;
        internal readonly double Pitch;

        internal SpObjectToken(string description, double pitch)
        {
            mDescription = description;
            Pitch = pitch;
        }

        public string GetDescription(int Locale)
        {
            return mDescription;
        }
    }

    public interface SpAudioFormat
    {
        SpeechAudioFormatType Type { get; set; }
    }

    public class SpAudioFormatClass : SpAudioFormat
    {
        public SpeechAudioFormatType Type { get; set; } = SpeechAudioFormatType.SAFT22kHz16BitMono;

        /// <summary>
        /// The PCM types run from 8 kHz to 48 kHz in steps of four: 8-bit mono, 8-bit stereo,
        /// 16-bit mono, 16-bit stereo. Any other type is taken as 22 kHz 16-bit mono.
        /// </summary>
        internal void Describe(out int rate, out int bits, out int channels)
        {
            int step = Type < SpeechAudioFormatType.SAFT8kHz8BitMono ? 18 : Type - SpeechAudioFormatType.SAFT8kHz8BitMono;
            rate = new[] { 8000, 11025, 12000, 16000, 22050, 24000, 32000, 44100, 48000 }[step / 4];
            bits = step % 4 < 2 ? 8 : 16;
            channels = step % 2 + 1;
        }
    }

    public interface ISpeechBaseStream
    {
        SpAudioFormat Format { get; set; }
    }

    /// <summary>
    /// The stream of an audio output device. It plays nothing: it only paces the voice's events.
    /// </summary>
    internal class AudioOutputDevice : ISpeechBaseStream
    {
        public SpAudioFormat Format { get; set; } = new SpAudioFormatClass();
    }

    /// <summary>
    /// A PCM WAV file in the stream's format. Close fills in the sizes in its header.
    /// </summary>
    public class SpFileStream : ISpeechBaseStream
    {
        private FileStream mFile;

        public SpAudioFormat Format { get; set; } = new SpAudioFormatClass();

        public void Open(string FileName, SpeechStreamFileMode FileMode, bool DoEvents)
        {
            mFile = new FileStream(FileName, System.IO.FileMode.Create, FileAccess.Write);
            mFile.Write(new byte[44], 0, 44);
        }

        /// <summary>
        /// The audio data, written after the header that Close fills in.
        /// </summary>
        internal Stream Data
        {
            get { return mFile; }
        }

        public void Close()
        {
            int rate, bits, channels, size = (int)mFile.Length - 44;
            ((SpAudioFormatClass)Format).Describe(out rate, out bits, out channels);
            mFile.Position = 0;
            using (var writer = new BinaryWriter(mFile, Encoding.ASCII))
            {
                writer.Write("RIFF".ToCharArray());
                writer.Write(36 + size);
                writer.Write("WAVEfmt ".ToCharArray());
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)channels);
                writer.Write(rate);
                writer.Write(rate * channels * bits / 8);
                writer.Write((short)(channels * bits / 8));
                writer.Write((short)bits);
                writer.Write("data".ToCharArray());
                writer.Write(size);
            }
        }
    }

    public interface ISpeechVoiceStatus
    {
        SpeechRunState RunningState { get; }
    }

    public class SpVoice : ISpeechVoiceStatus
    {
        private static readonly SpObjectToken[] sVoices =
        {
            new SpObjectToken("Stand-in Voice Low (SAPI 5 stand-in)", 110),
            new SpObjectToken("Stand-in Voice High (SAPI 5 stand-in)", 220)
        };
        private static readonly SpObjectToken[] sOutputs = { new SpObjectToken("Stand-in Audio Output (plays nothing)", 0) };

        /// <summary>
        /// Events are posted to the context of the thread that created the voice.
        /// </summary>
        private readonly SynchronizationContext mContext = SynchronizationContext.Current ?? new SynchronizationContext();
        private SpeechRunState mRunningState = SpeechRunState.SRSEDone;
        private ManualResetEvent mPurge = new ManualResetEvent(false);
        private int mStreamNumber;
        private SpObjectToken mAudioOutput;

        public event _ISpeechVoiceEvents_WordEventHandler Word;
        public event _ISpeechVoiceEvents_SentenceEventHandler Sentence;
        public event _ISpeechVoiceEvents_PhonemeEventHandler Phoneme;
#pragma warning disable 67 // the stand-in has no visemes
        public event _ISpeechVoiceEvents_VisemeEventHandler Viseme;
#pragma warning restore 67
        public event _ISpeechVoiceEvents_StartStreamEventHandler StartStream;
        public event _ISpeechVoiceEvents_EndStreamEventHandler EndStream;

        public SpVoice()
        {
            Voice = sVoices[0];
            AudioOutput = sOutputs[0];
        }

        public ISpeechVoiceStatus Status
        {
            get { return this; }
        }

        SpeechRunState ISpeechVoiceStatus.RunningState
        {
            get { return mRunningState; }
        }

        public SpObjectToken Voice { get; set; }

        /// <summary>
        /// Setting the output device gives the voice a fresh stream for it.
        /// </summary>
        public SpObjectToken AudioOutput
        {
            get { return mAudioOutput; }
            set
            {
                mAudioOutput = value;
                AudioOutputStream = new AudioOutputDevice();
            }
        }

        public ISpeechBaseStream AudioOutputStream { get; set; }

        /// <summary>
        /// -10 to 10: each step of 10 makes speech three times as fast.
        /// </summary>
        public int Rate { get; set; }

        public int Volume { get; set; } = 100;

        public ISpeechObjectToken[] GetVoices(string RequiredAttributes, string OptionalAttributes)
        {
            return sVoices;
        }

        public ISpeechObjectToken[] GetAudioOutputs(string RequiredAttributes, string OptionalAttributes)
        {
            return sOutputs;
        }

        /// <summary>
        /// Raises StartStream, a Sentence for each sentence, a Word for each word and a Phoneme for
        /// each of its letters, and EndStream. Markup is skipped when the text is XML. With
        /// SVSFlagsAsync it returns at once; else once all audio is written. Purging ends the
        /// stream in progress.
        /// </summary>
        public int Speak(string Text, SpeechVoiceSpeakFlags Flags)
        {
            if ((Flags & SpeechVoiceSpeakFlags.SVSFPurgeBeforeSpeak) != 0)
            {
                mPurge.Set();
            }
            if (Text.Length == 0)
            {
                return mStreamNumber;
            }

            bool xml = (Flags & SpeechVoiceSpeakFlags.SVSFIsXML) != 0 ||
                (Flags & SpeechVoiceSpeakFlags.SVSFIsNotXML) == 0 && Text.TrimStart().StartsWith("<");
            // Markup becomes blanks, so positions still index into Text.
            string plain = xml ? Regex.Replace(Text, "<[^>]*>", m => new string(' ', m.Length)) : Text;
            int number = ++mStreamNumber, time = 0, rate, bits, channels;
            double pace = Math.Pow(3, -Rate / 10.0), pitch = Voice.Pitch, loudness = Volume / 125.0;
            ((SpAudioFormatClass)AudioOutputStream.Format).Describe(out rate, out bits, out channels);
            var file = AudioOutputStream as SpFileStream;
            var cues = new List<KeyValuePair<int, Action<object>>>();
            Action<int, Action<object>> at = (when, raise) => cues.Add(new KeyValuePair<int, Action<object>>(when, raise));

            at(0, position => StartStream?.Invoke(number, position));
            foreach (Match sentence in Regex.Matches(plain, @"[^.!?\s][^.!?]*[.!?]*"))
            {
                var words = Regex.Matches(sentence.Value, @"\w[\w']*");
                if (words.Count > 0)
                {
                    at(time, position => Sentence?.Invoke(number, position, sentence.Index, sentence.Value.TrimEnd().Length));
                }
                foreach (Match word in words)
                {
                    int start = sentence.Index + word.Index, length = word.Length;
                    int duration = (int)((40 + 30 * length) * pace), pause = (int)(50 * pace);
                    at(time, position => Word?.Invoke(number, position, start, length));
                    for (int i = 0; i < length; i++)
                    {
                        short phone = (short)word.Value[i], next = (short)(i + 1 < length ? word.Value[i + 1] : 0);
                        at(time + duration * i / length, position => Phoneme?.Invoke(number, position, duration / length, next, SpeechVisemeFeature.SVF_None, phone));
                    }
                    if (file != null)
                    {
                        WriteTone(file.Data, rate, bits, channels, duration, pitch, loudness);
                        WriteTone(file.Data, rate, bits, channels, pause, pitch, 0);
                    }
                    time += duration + pause;
                }
            }
            at(time, position =>
            {
                mRunningState = SpeechRunState.SRSEDone;
                EndStream?.Invoke(number, position);
            });

            mRunningState = SpeechRunState.SRSEIsSpeaking;
            var purge = mPurge = new ManualResetEvent(false);
            int bytesPerSecond = rate * channels * bits / 8;
            ThreadStart run = () => Run(cues, file == null, purge, bytesPerSecond);
            if ((Flags & SpeechVoiceSpeakFlags.SVSFlagsAsync) != 0)
            {
                new Thread(run) { IsBackground = true }.Start();
            }
            else
            {
                run();
            }
            return number;
        }

        /// <summary>
        /// Posts each cue at its time in milliseconds where paced; a purge skips to the last cue,
        /// which ends the stream.
        /// </summary>
        private void Run(List<KeyValuePair<int, Action<object>>> cues, bool paced, WaitHandle purge, int bytesPerSecond)
        {
            var clock = Stopwatch.StartNew();
            for (int i = 0; i < cues.Count; i++)
            {
                if (paced && purge.WaitOne(Math.Max(0, cues[i].Key - (int)clock.ElapsedMilliseconds)))
                {
                    i = cues.Count - 1;
                }
                var cue = cues[i];
                object position = (decimal)cue.Key * bytesPerSecond / 1000;
                mContext.Post(state => cue.Value(position), null);
            }
        }

        private static void WriteTone(Stream audio, int rate, int bits, int channels, int milliseconds, double pitch, double loudness)
        {
            for (long n = 0, count = (long)rate * milliseconds / 1000; n < count; n++)
            {
                double value = loudness * Math.Sin(2 * Math.PI * pitch * n / rate);
                for (int c = 0; c < channels; c++)
                {
                    if (bits == 8)
                    {
                        audio.WriteByte((byte)(128 + 127 * value));
                    }
                    else
                    {
                        short sample = (short)(32767 * value);
                        audio.WriteByte((byte)sample);
                        audio.WriteByte((byte)(sample >> 8));
                    }
                }
            }
        }
    }
}
