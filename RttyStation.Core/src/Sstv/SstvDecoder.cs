using RttyStation.Core.Imaging;

namespace RttyStation.Core.Sstv;

public sealed partial class SstvDecoder
{
  /// <summary>
  /// The timing fit needs at least this many measured pulses.
  /// </summary>
  private const int MinFitPoints = 6;

  public bool AutoDetect { get; set; } = true;

  private readonly FmDemodulator _fm;
  private readonly List<float> _fresh = [];
  private readonly List<float> _buf = [];
  private long _bufStart;
  /// <summary>
  /// Ring of one-millisecond mean frequencies, about 8.2 s. Idle trimming keeps 8 s of samples.
  /// </summary>
  private readonly double[] _bins = new double[8192];
  private long _binCount;
  private double _binAcc;
  private int _binN;
  private readonly double _rate;
  private readonly double _samplesPerMs;
  /// <summary>
  /// Bin boundaries are kept in fractional samples so a non-integer samples-per-ms does not
  /// accumulate drift.
  /// </summary>
  private double _nextBinEnd;

  private long _visCandidateEnd = -1;
  private (long Bin, double Quality, int Vis, double Offset) _visBest;

  private State _state = State.Idle;
  private SstvMode? _mode;
  private double _t0, _offsetHz;
  private int _nextGroup, _nextDecode;
  private double _fitA, _fitB;
  private bool _fitValid;
  private readonly List<(int GroupIndex, double Start)> _syncs = [];
  private long _searchPos;
  private readonly double[][] _channels = new double[7][];

  // Лимит подряд пропущенных синхроимпульсов.
  private const int AutoMaxMisses = 10;

  // Bin at which the decoder last became idle.
  private long _idleSinceBin;

  // Set by Stop, together with the bin at which automatic detection was suppressed.
  private bool _autoSuppressed;
  private long _autoLastSeen;

  private int _autoMisses;
  private sealed record AutoCandidate(SstvMode Mode, double PeriodMs, int InsideMs, long FirstPulse, long LastPulse, double Inside, int Pulses);
  private AutoCandidate? _autoCandidate;

  // Sync pulse period of each mode. Robot36 sends a sync pulse every half group.
  private static readonly (SstvMode Mode, double Ms)[] SyncPrints =
    [.. SstvMode.All.Select(m => (m, m == SstvMode.Robot36 ? m.GroupMs/2 : m.GroupMs))];

  private long _candidate = -1;

  // Best sync quality seen while searching; reported as SyncQuality when a candidate is picked.
  private double _searchBest;
  private long _searchBestPos = -1;
  private bool _fromVis;

  public SstvMode? Mode => _mode;
  public bool Receiving => _state == State.Receiving;
  public bool SearchingSync => _state == State.SearchingSync;
  public int LinesDone => _nextDecode * (_mode?.LinesPerGroup ?? 1);
  public double OffsetHz => _offsetHz;
  /// <summary>
  /// A fitted period 1.0001 times the nominal one reads as 100 ppm.
  /// </summary>
  public double ClockPpm => _fitValid && _mode != null ? ((_fitB / GroupSamples(_mode)) - 1) * 1e6 : 0;

  // How the current image was noticed: VIS or a scan over sync pulses.
  public bool StartedBySync { get; private set; }
  public double SyncQuality { get; private set; }

  public SstvDecoder(int sampleRate)
  {
    _fm = new FmDemodulator(sampleRate, 1900, 1100);
    _rate = _fm.OutputRate;
    // Based on the demodulator's output rate, not the input rate.
    _samplesPerMs = _rate / 1000;
    _nextBinEnd = _samplesPerMs;
  }

  public event Action<SstvMode, bool>? ImageStarted;  // bool fromVis
  public event Action<int, byte[]>? LineDecoded;       // RGB row, width*3
  public event Action<SstvMode, bool>? ImageEnded;     // bool complete
  public event Action<int>? UnknownVis;

  // On-air search for any mode without a VIS code; started manually.
  public void StartManual(SstvMode mode)
  {
    EndImage(complete: false);
    _mode = mode;
    _offsetHz = 0;
    _state = State.SearchingSync;
    _searchBest = 0;
    _searchBestPos = -1;
    _candidate = -1;
    // The search restarts 0.2 s before the newest sample, but never before the buffer start.
    _searchPos = Math.Max(_bufStart, _bufStart + _buf.Count - (long)(_rate * 0.2));
  }

  public void Stop()
  {
    EndImage(false);
    _autoSuppressed = true;
    _autoLastSeen = _binCount;
  }

  public void Process(ReadOnlySpan<float> samples)
  {
    _fresh.Clear();
    _fm.Process(samples, _fresh);
    foreach (var f in _fresh)
    {
      _buf.Add(f);
      AddToBins(f);
    }

    if (_state == State.SearchingSync)
      SearchSync();
    if (_state == State.Receiving)
      DecodeAvailableGroups();
    Trim();
  }

  private void AddToBins(float f)
  {
    _binAcc += f;
    _binN++;
    var now = _bufStart + _buf.Count;
    if (now < _nextBinEnd)
      return;
    _bins[_binCount % _bins.Length] = _binAcc / _binN;
    _binCount++;
    _binAcc = 0;
    _binN = 0;
    _nextBinEnd += _samplesPerMs;

    CheckVis();
    // Sync scanning runs every 50 bins (50 ms), and not while a VIS match is pending.
    if (AutoDetect && _state == State.Idle && _visCandidateEnd < 0 && _binCount % 50 == 0)
      TryDetectBySync();
  }

  private double Avg(long end, int from, int to)
  {
    double s = 0;
    for (var i = end + from; i < end + to; i++)
      s += _bins[i % _bins.Length];
    return s / (to - from);
  }

  private void CheckVis()
  {
    var end = _binCount;
    // EvaluateVis reads back up to 560 bins, so earlier bins would be missing.
    if (end < 620)
      return;

    var result = EvaluateVis(end);
    if (result is { } r)
    {
      // Quality is a sum of squared deviations, so lower is better.
      if (_visCandidateEnd < 0 || r.Quality < _visBest.Quality)
        _visBest = (end, r.Quality, r.Vis, r.Offset);
      if (_visCandidateEnd < 0)
        _visCandidateEnd = end;
    }

    // After the first match, 8 more bins are evaluated before the best one is used.
    if (_visCandidateEnd >= 0 && end - _visCandidateEnd >= 8)
    {
      _visCandidateEnd = -1;
      // The best-fitting position within a few bins after the first match is used.
      OnVis(_visBest.Bin, _visBest.Vis, _visBest.Offset);
    }
  }

  private (double Quality, int Vis, double Offset)? EvaluateVis(long end)
  {
    var guideRaw = Avg(end, -560, -320);
    var offset = guideRaw - 1900;
    if (Math.Abs(offset) > 250)
      return null;

    static double Sq(double x) => x * x;
    // Each 30 ms bit is read over its middle 22 ms, skipping 4 ms at each edge. Bits lie at -300
    // (start), -270 to -60 (data) and -30 (stop) ms before end.
    double Bit(int startMs) => Avg(end, startMs + 4, startMs + 26) - offset;

    // The leader tone before the start bit must be steady.
    for (var ms = -560; ms < -320; ms += 20)
      if (Math.Abs(Avg(end, ms, ms + 20) - guideRaw) > 90)
        return null;

    double quality = 0;
    var start = Bit(-300);
    var stop = Bit(-30);
    if (Math.Abs(start - 1200) > 90 || Math.Abs(stop - 1200) > 90)
      return null;
    quality += Sq(start - 1200) + Sq(stop - 1200);

    var vis = 0;
    var ones = 0;
    for (var i = 0; i < 8; i++)
    {
      var v = Bit(-270 + 30 * i);
      // Values within 25 Hz of the 1200 Hz midpoint are too ambiguous to call a bit, so the whole
      // match is rejected.
      if (v is < 1000 or > 1400 || Math.Abs(v - 1200) < 25)
        return null;
      // A 1 bit is near 1100 Hz and a 0 near 1300 Hz. Bit 7 is not put into the code but still
      // counts toward the even parity check below.
      var one = v < 1200;
      quality += Sq(v - (one ? 1100 : 1300));
      if (one)
      {
        ones++;
        if (i < 7)
          vis |= 1 << i;
      }
    }

    if (ones % 2 != 0)
      return null;

    return (quality, vis, offset);
  }

  private void OnVis(long endBin, int vis, double offset)
  {
    var mode = SstvMode.FromVis(vis);
    if (mode == null)
    {
      UnknownVis?.Invoke(vis);
      return;
    }

    // A repeated VIS for the same mode during the first two groups would restart the image, so it
    // is ignored.
    if (_state == State.Receiving && _mode == mode && _nextGroup < 2)
      return;

    EndImage(false);
    _mode = mode;
    _offsetHz = offset;

    var syncEnd = endBin * _samplesPerMs;
    double t0;
    // The start-bit edge, where the 1900 Hz leader falls through 1550 Hz, is searched within 8 ms
    // of its expected place. The offset has to be assigned before this call, because Clipped
    // subtracts it.
    if (FindCrossing((long)Math.Round(syncEnd - 300 * _samplesPerMs), 8, 1550, upward: false) is { } cross)
    {
      syncEnd = cross + 300 * _samplesPerMs;
      t0 = syncEnd + mode.PrefixMs * _samplesPerMs;
    }
    else
    {
      t0 = syncEnd + mode.PrefixMs * _samplesPerMs;
    }
    BeginImage(t0, fromVis: true);
  }

  /// <summary>
  /// Clamping keeps single noisy bins from dominating averages. Bins are not offset-corrected.
  /// </summary>
  private double Bin(long k) => Math.Clamp(_bins[k % _bins.Length], 1000, 2300);

  // Pulses taken as sync: at least 100 Hz below their surroundings, inside within 250 Hz of 1200 Hz.
  private const double MinContrast = 100;
  private const int AutoMinPulses = 4;

  // Auto-detection without VIS, every 50 ms while idle. Each mode's sync print is followed back
  // from its newest pulse over the last 7.5 s (since the decoder last became idle); the train
  // with the most pulses wins, and a Robot36 group period is checked for half-group pulses. The
  // image starts when the same train has grown by a pulse since the previous sweep. After Stop
  // nothing starts until no train has been seen for 3 s.
  private void TryDetectBySync()
  {
    var lo = Math.Max(_autoSuppressed ? 0 : _idleSinceBin, _binCount - 7500) + 3;
    AutoCandidate? best = null;
    foreach (var (mode, ms) in SyncPrints)
      if (FollowPulses(mode, ms, lo) is { } c && (best == null || c.Pulses > best.Pulses))
        best = c;
    if (best != null && best.PeriodMs == SstvMode.Robot36.GroupMs && TryRobot36(best) is { } robot)
      best = robot;

    if (_autoSuppressed)
    {
      if (best != null)
        _autoLastSeen = _binCount;
      else if (_binCount - _autoLastSeen > 3000)
        _autoSuppressed = false;
      return;
    }

    var previous = _autoCandidate;
    _autoCandidate = best;
    if (best != null && previous != null && previous.Mode == best.Mode && best.LastPulse > previous.LastPulse
        && Math.Abs(best.FirstPulse - previous.FirstPulse) <= 3)
      StartFromSync(best);
  }

  // Steps back one period at a time from the newest pulse, re-anchoring on each pulse found within
  // 2 ms, until two periods in a row hold none. Null unless AutoMinPulses pulses fill at least
  // three quarters of the periods they span.
  private AutoCandidate? FollowPulses(SstvMode mode, double periodMs, long lo)
  {
    var inMs = (int)mode.SyncMs;
    // Pulse reads up to inMs + 2 bins after its start.
    var hi = _binCount - inMs - 3;

    long Strongest(long from, long to)
    {
      long at = -1;
      double top = MinContrast;
      for (var s = Math.Max(from, lo); s <= Math.Min(to, hi); s++)
      {
        var (inside, contrast) = Pulse(s, inMs);
        if (contrast >= top && Math.Abs(inside - 1200) < 250)
        {
          top = contrast;
          at = s;
        }
      }
      return at;
    }

    var last = Strongest(hi - (long)Math.Ceiling(periodMs) - 2, hi);
    if (last < 0)
      return null;
    long first = last;
    var pulses = 1;
    int misses = 0, gaps = 0;
    var inside = Pulse(last, inMs).Inside;
    for (double pos = last - periodMs; pos - 2 >= lo && misses < 2; pos -= periodMs)
    {
      var s = Strongest((long)Math.Round(pos) - 2, (long)Math.Round(pos) + 2);
      if (s < 0)
      {
        misses++;
        continue;
      }
      pos = first = s;
      pulses++;
      gaps += misses;
      misses = 0;
      inside += Pulse(s, inMs).Inside;
    }
    return pulses >= AutoMinPulses && pulses >= 3 * (pulses + gaps) / 4.0
      ? new AutoCandidate(mode, periodMs, inMs, first, last, inside / pulses, pulses)
      : null;
  }

  // Robot36: a candidate found at the group period also needs a pulse halfway between each pair of pulses.
  private AutoCandidate? TryRobot36(AutoCandidate c)
  {
    var midpoints = 0;
    var pairs = 0;
    for (var t = c.FirstPulse + 150; t < c.LastPulse; t += 300)
    {
      pairs++;
      for (var s = t - 2; s <= t + 2; s++)
        if (Pulse(s, c.InsideMs) is { Contrast: >= MinContrast } p && Math.Abs(p.Inside - 1200) < 250)
        {
          midpoints++;
          break;
        }
    }

    // Pulses*2-1 counts the midpoint pulses too: n pulses at 300 ms leave n-1 gaps, so 4 pulses
    // become 7. One missing midpoint is tolerated.
    return pairs > 0 && midpoints >= pairs - 1 ? c with
    {
      Mode = SstvMode.Robot36,
      PeriodMs = 150,
      LastPulse = c.LastPulse,
      Pulses = c.Pulses * 2 - 1,
    } : null;
  }

  private (double Inside, double Contrast) Pulse(long s, int inMs)
  {
    double inside = 0;
    for (var k = s; k < s + inMs; k++)
      inside += Bin(k);
    inside /= inMs;
    // The outside level skips the bin right at each edge, where the frequency is in transition.
    var outside = (Bin(s - 3) + Bin(s - 2) + Bin(s + inMs + 1) + Bin(s + inMs + 2)) / 4;
    return (inside, outside - inside);
  }

  // Starts an image at a candidate found by sync scanning; on Robot36 the level after the pulse decides which pulse begins a group.
  private void StartFromSync(AutoCandidate c)
  {
    // Mean level 101–103 ms after a pulse, used to tell the two Robot36 half-groups apart.
    double Sep(long s)
    {
      double sum = 0;
      for (var k = s + 101; k < s + 104; k++)
        sum += Bin(k);
      return sum / 3;
    }

    var mode = c.Mode;
    var first = c.FirstPulse;
    if (mode == SstvMode.Robot36)
    {
      double even = 0, odd = 0;
      int evenN = 0, oddN = 0;
      for (var i = 0; i < c.Pulses; i++)
      {
        var t = first + (long)Math.Round(i * 150.0);
        // Pulses whose separator bins are not yet written are left out.
        if (t + 104 > _binCount)
          continue;
        if (i % 2 == 0)
        {
          even += Sep(t);
          evenN++;
        }
        else
        {
          odd += Sep(t);
          oddN++;
        }
      }

      // Even and odd pulse counts differ by at most one, e.g. 7 pulses give 4 even and 3 odd.
      // Max(1, …) avoids a zero divisor for a single pulse. When the odd pulses show the lower
      // level, the group starts one half-period later.
      if (odd / Math.Max(1, oddN) < even / Math.Max(1, evenN))
        first += 150;
    }

    _mode = mode;
    // Sync pulses sit at 1200 Hz; the offset is limited to ±200 Hz.
    _offsetHz = Math.Clamp(c.Inside - 1200, -200, 200);

    // The pulse start is taken half a bin early and refined on the sample stream.
    var syncSamples = (int)Math.Round(mode.SyncMs * _samplesPerMs);
    var aligned = (long)Math.Round((first - 0.5) * _samplesPerMs);
    var syncStart = RefineSyncStart(aligned, syncSamples);

    var t0 = syncStart - mode.SyncStartMs * _samplesPerMs;
    // Starts that fall before the buffer are pushed forward by whole groups. The 2-sample margin
    // keeps the first group's reads inside the buffer.
    while (t0 < _bufStart + 2)
      t0 += GroupSamples(mode);

    BeginImage(t0, fromVis: false, bySync: true);
  }

  // Manual search: finds the strongest sync pulse, then confirms it with another pulse one group later.
  private void SearchSync()
  {
    var mode = _mode!;
    var syncSamples = (int)Math.Round(mode.SyncMs * _samplesPerMs);
    var edge = EdgeSamples;
    var end = _bufStart + _buf.Count;

    if (_candidate >= 0)
    {
      // Look for the next pulse within 15 ms of one group after the candidate.
      var expected = (long)Math.Round(_candidate + GroupSamples(mode));
      var slack = (long)Math.Round(15 * _samplesPerMs);
      if (expected + slack + syncSamples + edge >= end)
        return;
      const double ConfirmQuality = 0.5;
      var cOrigin = expected - slack - edge;
      var cPrefix = Prefix(cOrigin, expected + slack + syncSamples + edge + 1);
      bool confirmed = false;
      for (var c = expected - slack; c <= expected + slack && !confirmed; c++)
      {
        var (contrast, inside) = SyncContrast(cPrefix, cOrigin, c, syncSamples, edge);
        // Confirmation accepts a weaker pulse (0.5) than the first detection (0.7).
        confirmed = PlausibleSync(contrast, inside, ConfirmQuality);
      }

      if (confirmed)
      {
        var aligned = RefineSyncStart(_candidate, syncSamples);
        _candidate = -1;
        BeginImage(aligned - mode.SyncStartMs * _samplesPerMs, fromVis: false);
        return;
      }

      // Not confirmed: resume the search just after the candidate.
      _searchPos = _candidate + syncSamples;
      _candidate = -1;
    }

    var pos = Math.Max(_searchPos, _bufStart + edge);
    if (pos + syncSamples + edge >= end)
      return;
    var origin = pos - edge;
    var prefix = Prefix(origin, end);
    for (var x = pos; x + syncSamples + edge < end; x++)
    {
      // The scan position advances per sample so the next call resumes here rather than
      // rescanning.
      _searchPos = x + 1;
      var (contrast, inside) = SyncContrast(prefix, origin, x, syncSamples, edge);
      if (PlausibleSync(contrast, inside, 0.7) && contrast > _searchBest)
      {
        _searchBest = contrast;
        _searchBestPos = x;
      }

      // Once the scan has passed the best pulse by a pulse length, take it as the candidate.
      if (_searchBestPos >= 0 && x > _searchBestPos + syncSamples)
      {
        SyncQuality = _searchBest;
        _candidate = _searchBestPos;
        _searchBest = 0;
        _searchBestPos = -1;
        // Checks the new candidate at once against what is already buffered.
        SearchSync();
        return;
      }
    }
  }

  private double GroupSamples(SstvMode mode) => mode.GroupMs * _samplesPerMs;

  private void BeginImage(double t0, bool fromVis, bool bySync = false)
  {
    _fromVis = fromVis;
    StartedBySync = bySync;
    _autoMisses = 0;
    // Without this, the next sweep still sees the finished pair of pulses, picks the same start, and decoding begins right over the noise it had just left.
    _autoCandidate = null;
    _t0 = t0;
    _nextGroup = 0;
    _nextDecode = 0;
    _syncs.Clear();
    _fitValid = false;
    _state = State.Receiving;
    ImageStarted?.Invoke(_mode!, fromVis);
  }

  private void EndImage(bool complete)
  {
    if (_state == State.Receiving && _mode != null)
    {
      DecodeMeasuredGroups(_mode, force: true);
      ImageEnded?.Invoke(_mode, complete);
    }
    _state = State.Idle;
    _idleSinceBin = _binCount;
    _autoCandidate = null;
  }

  private double PredictStart(int k)
  {
    var mode = _mode!;
    return _fitValid
      ? _fitA + _fitB * k
      : _t0 + k * GroupSamples(mode);
  }

  // Samples per millisecond, rescaled by the fitted period.
  private double MsScale(SstvMode mode)
    => _fitValid ? _fitB / mode.GroupMs : _samplesPerMs;

  private void DecodeAvailableGroups()
  {
    var mode = _mode!;
    var limit = _bufStart + _buf.Count;
    while (_state == State.Receiving && _nextGroup < mode.Groups)
    {
      var k = _nextGroup;
      // The search window narrows once the timing fit is valid.
      var window = (_fitValid ? 4 : 15) * _samplesPerMs;
      var pred = PredictStart(k);
      // Wait until the whole group plus the search window is buffered.
      if (pred + GroupSamples(mode) * 1.02 + 2 * window + 2 >= limit)
        break;
      // A VIS start keeps its derived start for group 0 instead of measuring it.
      if (k != 0 || !_fromVis)
        MeasureSync(mode, k, pred, window);

      _nextGroup++;
      // Too many consecutive misses on a sync-detected start mean the start was wrong; the image is ended.
      if (StartedBySync && _autoMisses >= AutoMaxMisses)
      {
        // The group counter rewinds over the run of missed pulses, so the forced decode in
        // EndImage skips those groups, but never below the groups already decoded. For example,
        // with 25 groups measured, 10 misses and 12 decoded, it becomes 15 and groups 12 to 14 are
        // still emitted.
        _nextGroup = Math.Max(_nextDecode, _nextGroup - _autoMisses);
        EndImage(complete: false);
        return;
      }

      DecodeMeasuredGroups(mode, false);
    }
    if (_state == State.Receiving && _nextGroup >= mode.Groups)
      EndImage(complete: true);
  }

  // Groups are decoded once the timing fit is valid, when forced, or when decoding falls too far behind.
  private void DecodeMeasuredGroups(SstvMode mode, bool force)
  {
    // Before the fit is valid, decoding waits until more than AutoMaxMisses groups are pending, so
    // early groups can use the fitted timing once it exists. Forced calls flush everything.
    while (_nextDecode < _nextGroup && (force || _fitValid || _nextGroup - _nextDecode > AutoMaxMisses))
    {
      DecodeGroup(mode, _nextDecode, PredictStart(_nextDecode));
      _nextDecode++;
    }
  }

  private int EdgeSamples => (int)Math.Round(1.5 * _samplesPerMs);
  private double Clipped(long index)
    => Math.Clamp(_buf[(int)(index - _bufStart)] - _offsetHz, 1000, 2300);

  // Contrast of a sync pulse: mean of the edges on both sides minus the mean inside, scaled by 300 Hz.
  private (double Contrast, double Inside) SyncContrast(double[] prefix, long origin, long x, int len, int edge)
  {
    var baseIndex = (int)(x - origin);
    // prefix[i] holds the sum of the first i clipped samples from origin. The left edge needs
    // baseIndex ≥ edge, which is why callers put origin edge samples before the first position.
    var inside = (prefix[baseIndex + len] - prefix[baseIndex]) / len;
    var left = prefix[baseIndex] - prefix[baseIndex - edge];
    var right = prefix[baseIndex + len + edge] - prefix[baseIndex + len];
    // If the edges average 1500 Hz and the inside is 1200 Hz, the contrast is 1.0. The search
    // threshold 0.7 therefore means a drop of about 210 Hz.
    return (((left + right) / (2 * edge) - inside) / 300, inside);
  }

  private double[] Prefix(long from, long to)
  {
    var sums = new double[to - from + 1];
    for (var i = from; i < to; i++)
      sums[i - from + 1] = sums[i - from] + Clipped(i);
    return sums;
  }

  // Moves the sync start to where the pulse's trailing edge rises through 1350 Hz.
  private long RefineSyncStart(long x, int len)
  {
    if (FindCrossing(x + len, 3, 1350, upward: true) is { } rise)
      return (long)Math.Round(rise) - len;
    return x;
  }

  // Finds the threshold crossing of the smoothed signal closest to `near`.
  private double? FindCrossing(long near, double spanMs, double threshold, bool upward)
  {
    var SMOOTH = Math.Max(2, (int)Math.Round(0.5 * _samplesPerMs));
    double Mean(long at)
    {
      double s = 0;
      for (var k = 0; k < SMOOTH; k++)
        s += Clipped(at + k);
      return s / SMOOTH;
    }
    var reach = (int)Math.Round(spanMs * _samplesPerMs);
    // The +1 keeps Mean(from - 1) inside the buffer.
    var from = Math.Max(_bufStart + 1, near - reach - SMOOTH / 2);
    var to = near + reach;
    var needed = (to + SMOOTH) - (_bufStart + _buf.Count);
    // Returns null until the span plus the smoothing window is buffered. Callers then keep their
    // unrefined position.
    if (needed >= 0)
      return null;

    double prev = Mean(from - 1);
    double? best = null;
    for (var l = from; l <= to; l++)
    {
      var curr = Mean(l);
      var crossed = upward ? prev < threshold && curr >= threshold : prev > threshold && curr <= threshold;
      if (crossed)
      {
        // Linear interpolation between the two smoothed means, shifted by SMOOTH/2 to the centre
        // of the averaging window. With prev 1300, curr 1400 and threshold 1350, the point is
        // l-0.5+SMOOTH/2.
        var point = (l - 1) + ((threshold - prev) / (curr - prev)) + SMOOTH / 2.0;
        if (best is not { } b || Math.Abs(point - near) < Math.Abs(b - near))
          best = point;
      }
      prev = curr;
    }
    return best;
  }

  private static bool PlausibleSync(double quality, double inside, double minQuality)
    => quality >= minQuality && Math.Abs(inside - 1200) < 200;

  // Searches around the predicted sync start for the pulse with the best contrast.
  private void MeasureSync(SstvMode mode, int k, double predicted, double window)
  {
    var syncSamples = (int)Math.Round(mode.SyncMs * MsScale(mode));
    var edge = EdgeSamples;
    var predictedStart = (long)Math.Round(predicted + mode.SyncStartMs * MsScale(mode));
    var from = Math.Max(_bufStart + edge, predictedStart - (long)window);
    var to = predictedStart + (long)window;
    var end = (_bufStart + _buf.Count);
    if (to + syncSamples + edge >= end)
      return;

    var origin = from - edge;
    var prefix = Prefix(origin, to + syncSamples + edge + 1);

    double score = double.MinValue;
    double inside = 0;
    long best = predictedStart;
    for (var x = from; x <= to; x++)
    {
      var (pulseContrast, pulseInside) = SyncContrast(prefix, origin, x, syncSamples, edge);
      // A small penalty for the distance from the prediction decides between equal peaks.
      var value = pulseContrast - 0.0001 * Math.Abs(x - predictedStart);
      if (value > score)
      {
        score = value;
        best = x;
        inside = pulseInside;
      }
    }

    // Recomputed without the distance penalty so the threshold sees the true contrast.
    var contrast = SyncContrast(prefix, origin, best, syncSamples, edge).Contrast;
    SyncQuality = Math.Max(0, contrast);

    // A group without a plausible pulse keeps its predicted start.
    if (!PlausibleSync(contrast, inside, minQuality: 0.4))
    {
      _autoMisses++;
      return;
    }

    _autoMisses = 0;
    best = RefineSyncStart(best, syncSamples);
    var start = best - mode.SyncStartMs * MsScale(mode);

    _syncs.Add((k, start));
    // A VIS start keeps the VIS offset. Otherwise the offset moves 10% toward each pulse reading,
    // e.g. from 0 to 5 Hz for a 50 Hz reading.
    if (!_fromVis)
      RefineOffset(best, syncSamples);
    Fit(mode);
  }

  private void RefineOffset(long syncStart, int len)
  {
    double sum = 0;
    var count = 0;
    // Only the middle half of the pulse is averaged, away from both edges.
    for (var i = syncStart + len / 4; i < syncStart + 3 * len / 4; i++)
    {
      sum += _buf[(int)(i - _bufStart)];
      count++;
    }
    if (count == 0)
      return;
    var center = sum / count - 1200;
    if (Math.Abs(center) < 250)
      _offsetHz += 0.1 * (center - _offsetHz);
  }

  // Line positions fit a straight line; outliers are dropped iteratively.
  private void Fit(SstvMode mode)
  {
    if (_syncs.Count < MinFitPoints)
      return;
    var tolerance = 2 * _samplesPerMs;
    // Where/ToList builds new lists, so _syncs itself is never modified. Each round drops points
    // more than 2 ms off the line, for at most three rounds.
    List<(int GroupIndex, double Start)> points = _syncs;
    double a = 0, b = 0;
    var valid = false;
    for (var iteration = 0; iteration < 3; iteration++)
    {
      if (points.Count < MinFitPoints)
        return;
      var n = points.Count;
      var sx = 0.0;
      var sy = 0.0;
      var sxx = 0.0;
      var sxy = 0.0;
      foreach (var (groupIndex, start) in points)
      {
        sx += groupIndex;
        sy += start;
        sxx += (double)groupIndex * groupIndex;
        sxy += groupIndex * start;
      }

      var det = n * sxx - sx * sx;
      if (det == 0)
        return;
      b = (n * sxy - sx * sy) / det;
      a = (sy - b * sx) / n;
      valid = true;

      var kept = points.Where(p => Math.Abs(p.Start - (a + b * p.GroupIndex)) < tolerance).ToList();
      if (kept.Count == points.Count)
        break;
      points = kept;
    }

    // The fit is accepted only if its period is within 2% of the nominal one.
    var nominal = GroupSamples(mode);
    if (valid && Math.Abs(b / nominal - 1) < 0.02)
    {
      _fitA = a;
      _fitB = b;
      _fitValid = true;
    }
  }

  private void DecodeGroup(SstvMode mode, int k, double start)
  {
    var width = mode.Width;
    // Channel arrays are reallocated only when the width changes. Slots 0–2 are RGB, 3–4 per-line
    // luminance, 5–6 chroma.
    for (var i = 0; i < _channels.Length; i++)
      if (_channels[i] == null || _channels[i].Length != width)
        _channels[i] = new double[width];

    var scale = MsScale(mode);
    double at = start;
    foreach (var seg in mode.Segments)
    {
      // Each pixel is the mean frequency over its share of the segment.
      var ms = seg.Ms * scale;
      if (seg.Channel is { } ch)
      {
        var buf = _channels[(int)ch];
        for (var x = 0; x < width; x++)
          buf[x] = SstvMode.HzToValue(Average(at + ms * x / width, at + ms * (x + 1) / width) - _offsetHz);
      }
      at += ms;
    }

    for (var l = 0; l < mode.LinesPerGroup; l++)
    {
      var raw = new byte[width * 3];
      for (var x = 0; x < width; x++)
      {
        byte r, g, b;
        if (mode.IsYuv)
        {
          // Each line of a group has its own luminance channel; both lines share the chroma channels.
          var y = (l == 0 ? _channels[3] : _channels[4])[x];
          (r, g, b) = SstvMode.YuvToRgb(y, _channels[5][x], _channels[6][x]);
        }
        else
        {
          r = (byte)Math.Round(_channels[0][x]);
          g = (byte)Math.Round(_channels[1][x]);
          b = (byte)Math.Round(_channels[2][x]);
        }
        raw[x * 3] = r;
        raw[x * 3 + 1] = g;
        raw[x * 3 + 2] = b;
      }
      LineDecoded?.Invoke(k * mode.LinesPerGroup + l, raw);
    }
  }

  private double Average(double from, double to)
  {
    // Each pixel takes at least one sample. A range entirely outside the buffer reads as 1500 Hz.
    var lo = (long)Math.Round(from);
    var hi = (long)Math.Round(to);
    var first = _bufStart;
    var last = _bufStart + _buf.Count - 1;
    if (hi <= lo)
      hi = lo + 1;
    double s = 0;
    var n = 0;
    for (var i = Math.Max(lo, first); i < hi && i <= last; i++)
    {
      s += _buf[(int)(i - _bufStart)];
      n++;
    }
    return n > 0 ? s / n : 1500;
  }

  private void Trim()
  {
    // Trimming waits until 20 s are buffered so samples are removed in large batches.
    if (_buf.Count < _rate * 20)
      return;
    // Idle automatic detection keeps 8 seconds of history, otherwise 2.
    var keep = _bufStart + _buf.Count - (long)(_rate * (_state == State.Idle && AutoDetect ? 8 : 2));
    if (_state == State.Receiving && _mode != null)
      keep = Math.Min(keep, (long)PredictStart(_nextDecode) - (long)_rate);
    if (_state == State.SearchingSync)
      keep = Math.Min(keep, (_candidate >= 0 ? _candidate : _searchPos) - 2 * (long)_rate);
    var drop = (int)Math.Clamp(keep - _bufStart, 0, _buf.Count);
    if (drop <= 0)
      return;
    _buf.RemoveRange(0, drop);
    _bufStart += drop;
  }

  private enum State
  {
    Idle,
    SearchingSync,
    Receiving,
  }
}
