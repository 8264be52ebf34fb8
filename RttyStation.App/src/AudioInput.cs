/*
 * Captures 16-bit mono audio from a chosen input device and republishes each recorded buffer as
 * floats through SamplesAvailable, raised on the capture callback thread rather than the UI
 * thread. Start always tears down any previous capture first, so an instance keeps at most one
 * device open, and recording errors surface as message strings through Error.
 */
using System;
using System.Collections.Generic;
using NAudio.Wave;

namespace RttyStation.App
{
    /// <summary>Ingresso audio a 16 bit mono.</summary>
    public sealed class AudioInput : IDisposable
    {
        private WaveInEvent? _wave;

        /// <summary>Blocchi di campioni float (-1..1), sul thread audio.</summary>
        public event Action<float[]>? SamplesAvailable;
        public event Action<string>? Error;

        /// <summary>
        /// True only between a Start whose StartRecording did not throw and the next Stop, since
        /// _wave is assigned after recording begins.
        /// </summary>
        public bool IsRunning => _wave != null;

        public static List<string> GetDeviceNames()
        {
            List<string> names = new();
            // The list index is the device number that Start expects.
            for (int i = 0; i < WaveInEvent.DeviceCount; i++)
            {
                names.Add(WaveInEvent.GetCapabilities(i).ProductName);
            }
            return names;
        }

        public void Start(int deviceIndex, int sampleRate)
        {
            Stop();
            WaveInEvent input = new()
            {
                DeviceNumber = deviceIndex,
                WaveFormat = new WaveFormat(sampleRate, 16, 1),
                BufferMilliseconds = 40,
                NumberOfBuffers = 4
            };
            input.DataAvailable += (_, e) =>
            {
                // Two bytes per sample; dividing by 32768 maps -32768 to -1 and 32767 to about
                // 0.99997. A 40 ms buffer at 8000 Hz gives 320 samples.
                int count = e.BytesRecorded / 2;
                float[] samples = new float[count];
                for (int i = 0; i < count; i++)
                {
                    samples[i] = BitConverter.ToInt16(e.Buffer, i * 2) / 32768f;
                }
                SamplesAvailable?.Invoke(samples);
            };
            input.RecordingStopped += (_, e) =>
            {
                if (e.Exception != null)
                {
                    Error?.Invoke(e.Exception.Message);
                }
            };
            input.StartRecording();
            _wave = input;
        }

        public void Stop()
        {
            // _wave is cleared before stopping, so IsRunning turns false at once and a repeated
            // Stop or Dispose returns early; errors from StopRecording are ignored so the device
            // is still disposed.
            WaveInEvent? input = _wave;
            _wave = null;
            if (input == null)
            {
                return;
            }
            try { input.StopRecording(); } catch { }
            input.Dispose();
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
