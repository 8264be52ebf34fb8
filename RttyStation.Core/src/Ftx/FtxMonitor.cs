/*
 * Turns one slot of audio, fed one symbol-length block per call, into a byte waterfall of log
 * power while also keeping the raw samples. Each Process call slides the block into an Nfft-sample
 * history, runs TimeOsr windowed FFTs, and stores FreqOsr interleaved sub-steps for every bin in
 * range. Reset zeroes only the block count and peak, so Mag and Samples are overwritten rather
 * than cleared when a new slot starts.
 */
using System;

namespace RttyStation.Core.Ftx;

public sealed class FtxMonitor
{
    /// <summary>
    /// _lastFrame keeps its history across Process calls and is not cleared by Reset.
    /// </summary>
    private readonly float[] _window, _lastFrame, _timeData;
    private readonly double[] _re, _im;
    private readonly MixedRadixFft _fft;
    /// <summary>
    /// For FT8 at 12000 Hz: BlockSize 1920, SubblockSize 960, Nfft 3840, MaxBlocks 93, bins 32..480
    /// (NumBins 449); FT4 (0.048 s symbols, 7.5 s slots) gives BlockSize 576 and MaxBlocks 156.
    /// </summary>
    public FtxMonitor(FtxProtocol protocol, int sampleRate = 12000, float fMin = 200, float fMax = 3000, int timeOsr = 2, int freqOsr = 2)
    {
        Protocol = protocol;
        SampleRate = sampleRate;
        float maxSeconds = protocol == FtxProtocol.Ft8 ? 15f : 7.5f;
        SymbolPeriod = protocol == FtxProtocol.Ft8 ? 0.16f : 0.048f;
        BlockSize = (int)(sampleRate * SymbolPeriod);
        SubblockSize = BlockSize / timeOsr;
        Nfft = BlockSize * freqOsr;
        // The window is sin² (Hann), scaled by 2/Nfft.
        float fac = 2f / Nfft;
        _window = new float[Nfft];
        for (int i = 0; i < Nfft; i++)
        {
            float h = MathF.Sin(MathF.PI * i / Nfft);
            _window[i] = fac * h * h;
        }
        _lastFrame = new float[Nfft];
        _timeData = new float[Nfft];
        _re = new double[Nfft];
        _im = new double[Nfft];
        _fft = new(Nfft);
        MaxBlocks = (int)(maxSeconds / SymbolPeriod);
        // Bins are in tone-spacing units (frequency times SymbolPeriod); MaxBin is exclusive.
        MinBin = (int)(fMin * SymbolPeriod);
        MaxBin = (int)(fMax * SymbolPeriod) + 1;
        NumBins = MaxBin - MinBin;
        // Within one block, Mag holds TimeOsr groups, each holding FreqOsr groups of NumBins
        // bytes.
        TimeOsr = timeOsr; FreqOsr = freqOsr; BlockStride = timeOsr * freqOsr * NumBins;
        Mag = new byte[MaxBlocks * BlockStride];
        Samples = new float[MaxBlocks * BlockSize];
    }
    public FtxProtocol Protocol { get; }
    public int SampleRate { get; }
    public float SymbolPeriod { get; }
    public int BlockSize { get; }
    public int SubblockSize { get; }
    public int Nfft { get; }
    public int MinBin { get; }
    public int MaxBin { get; }
    public int NumBins { get; }
    public int TimeOsr { get; }
    public int FreqOsr { get; }
    public int BlockStride { get; }
    public int MaxBlocks { get; }
    public int NumBlocks { get; private set; }
    public byte[] Mag { get; }
    public float[] Samples { get; }
    public float MaxMag { get; private set; } = -120;
    public int NumSamples => NumBlocks * BlockSize;
    public void Reset() { NumBlocks = 0; MaxMag = -120; }
    /// <summary>
    /// The frame must hold at least BlockSize samples; calls after MaxBlocks blocks are ignored.
    /// </summary>
    public void Process(ReadOnlySpan<float> frame)
    {
        if (NumBlocks >= MaxBlocks) return;
        frame[..BlockSize].CopyTo(Samples.AsSpan(NumBlocks * BlockSize));
        int iSubblk = NumBlocks * BlockStride;
        int iFrame = 0;
        for (int t = 0; t < TimeOsr; t++)
        {
            // Shifting left by one subblock and appending new samples makes successive FFTs
            // overlap by Nfft minus SubblockSize; with the defaults that is three of four
            // subblocks.
            Array.Copy(_lastFrame, SubblockSize, _lastFrame, 0, Nfft - SubblockSize);
            for (int k = Nfft - SubblockSize; k < Nfft; k++) _lastFrame[k] = frame[iFrame++];
            for (int k = 0; k < Nfft; k++) _timeData[k] = _window[k] * _lastFrame[k];
            _fft.ForwardReal(_timeData, _re, _im);
            for (int j = 0; j < FreqOsr; j++)
            {
                for (int b = MinBin; b < MaxBin; b++)
                {
                    // With FreqOsr 2 the FFT resolves half a tone spacing, so j selects the even
                    // or odd half-step of tone bin b.
                    int bin = (b * FreqOsr) + j;
                    float e = (float)(_re[bin] * _re[bin] + _im[bin] * _im[bin]);
                    float dB = 10f * MathF.Log10(1e-12f + e);
                    // Each byte is a half-dB step offset by 120 dB: -120 dB maps to 0, 0 dB to
                    // 240, and anything above 7.5 dB saturates at 255.
                    int v = (int)(2f * dB + 240f);
                    Mag[iSubblk++] = (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
                    // The peak uses the unclamped dB value; its start of -120 equals the floor
                    // that the 1e-12 term sets.
                    if (dB > MaxMag) MaxMag = dB;
                }
            }
        }
        NumBlocks++;
    }
}
