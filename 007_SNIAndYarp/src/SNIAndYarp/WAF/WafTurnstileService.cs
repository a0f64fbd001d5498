/*
 * Runs a three-step bot check: CreateChallenge stores a random challenge and returns its id,
 * slider target and nonce to the client. VerifyBehavioral scores mouse, timing, fingerprint,
 * environment and proof-of-work signals, and issues a signed token when the score reaches 75;
 * otherwise it asks for the slider. VerifySlider checks the dropped position against the stored
 * target, then scores the drag before issuing a token. Both verify methods share the challenge's
 * Attempts counter and the expiry window. They also share `_usedChallenges`, whose keys are the id
 * plus ":behavioral" or ":slider" and which limits each step to one completed use. Cleanup drops
 * expired challenges and old markers, and the state budget's trim callback also runs it.
 */
using System.Collections.Concurrent;
using SNIAndYarp.Helpers;

namespace SNIAndYarp.WAF;

/// <summary>
/// Browser Integrity Check (Turnstile-style) challenge service.
/// Three-layer verification: Behavioral data -> Slider -> PoW
/// </summary>
public static class WafTurnstileService
{
    /// <summary>
    /// JS mouse data point
    /// </summary>
    public sealed class TrackPoint
    {
        /// <summary>
        /// Both analyzers use coordinates only as differences or spreads, so the origin the client
        /// picks has no effect on any score.
        /// </summary>
        public double X { get; set; }
        public double Y { get; set; }
        public double T { get; set; } // timestamp
    }
    
    /// <summary>
    /// Expiry is measured from creation. Cleanup applies the same five minutes as a literal.
    /// </summary>
    private const int ChallengeExpiryMinutes = 5;
    /// <summary>
    /// The counter is shared by VerifyBehavioral and VerifySlider, so any mix of three calls is
    /// allowed and the fourth removes the challenge.
    /// </summary>
    private const int MaxAttempts = 3;
    /// <summary>
    /// The check is inclusive on both sides: for a target of 100, positions 92 through 108 are
    /// accepted.
    /// </summary>
    private const int SliderTolerance = 8; // px
    
    // Behavior scoring threshold (0-100)
    private const int BehavioralPassThreshold = 75;
    
    // Minimum time to verify (ms)
    private const int MinTimeToVerifyMs = 1500;
    
    // Maximum time to verify (ms)
    private const int MaxTimeToVerifyMs = 300000; // 5 minutes
    
    /// <summary>
    /// Live challenges are keyed by the 32-hex-digit id. Each value is a mutable instance whose
    /// Attempts counter is changed in place by concurrent verify calls.
    /// </summary>
    private static readonly ConcurrentDictionary<string, TurnstileChallenge> _challenges = new();
    /// <summary>
    /// Each value is the time a step was completed. Cleanup keeps these markers for ten minutes
    /// after the challenge itself is gone.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> _usedChallenges = new(); // Track used challenges
    private const int MaxActiveChallenges = 300000;
    /// <summary>
    /// The budget reads the live challenge count. Its trim callback first removes expired entries
    /// through Cleanup, then trims the map to 270000 entries (300000 * 9 / 10).
    /// </summary>
    private static readonly WafStateBudget _budget = new(
        "Turnstile",
        MaxActiveChallenges,
        () => _challenges.Count,
        () =>
        {
            Cleanup();
            WafStateBudget.TrimTo(_challenges, MaxActiveChallenges * 9 / 10);
        },
        5000L);

    /// <summary>
    /// Create a Turnstile challenge with slider puzzle.
    /// </summary>
    public static TurnstileChallengeData CreateChallenge()
    {
        // The "N" format gives 32 hex digits without hyphens. The same string serves as the
        // dictionary key and as the first part of the proof-of-work hash input.
        var challengeId = Guid.NewGuid().ToString("N");
        // The nonce is the first 8 hex characters of a second, independent GUID. It is kept
        // server-side and also sent to the client.
        var nonce = Guid.NewGuid().ToString("N")[..8];
        _budget.CanAdd();
        
        // Generate random slider target position (60-240px)
        var sliderTarget = System.Security.Cryptography.RandomNumberGenerator.GetInt32(60, 240);
        
        // GetInt32 excludes its upper bound, so the target lies in 60..239. Width 300 and
        // difficulty 3 are fixed for every challenge.
        var challenge = new TurnstileChallenge
        {
            SliderTarget = sliderTarget,
            PuzzleWidth = 300,
            PowDifficulty = 3,
            Nonce = nonce,
            CreatedAt = DateTime.UtcNow,
            Attempts = 0,
            BehavioralVerified = false,
        };
        
        // Indexer assignment overwrites an existing key instead of throwing.
        _challenges[challengeId] = challenge;
        
        // The client receives the same SliderTarget value that VerifySlider later compares
        // against.
        return new TurnstileChallengeData
        {
            ChallengeId = challengeId,
            SliderTarget = sliderTarget,
            PuzzleWidth = 300,
            PowDifficulty = 3,
            Nonce = nonce
        };
    }
    
    /// <summary>
    /// Verify Turnstile completion with behavior analysis.
    /// </summary>
    public static TurnstileVerifyResult VerifyBehavioral(string challengeId, string clientIp, BehavioralSignals signals)
    {
        // A null or empty id fails here, and so does any id no longer in the map: never issued,
        // removed after success, expiry or too many attempts, or trimmed by the budget.
        if (string.IsNullOrEmpty(challengeId) || !_challenges.TryGetValue(challengeId, out var challenge))
            return TurnstileVerifyResult.Failed("Invalid challenge");
        
        // Check if challenge was already used (prevent replay)
        if (_usedChallenges.ContainsKey(challengeId + ":behavioral"))
            return TurnstileVerifyResult.Failed("Challenge already used");
        
        // Check expiry
        var elapsed = DateTime.UtcNow - challenge.CreatedAt;
        // Age is taken from CreatedAt, not from the last attempt, so retries do not extend the
        // five-minute window.
        if (elapsed > TimeSpan.FromMinutes(ChallengeExpiryMinutes))
        {
            _challenges.TryRemove(challengeId, out _);
            return TurnstileVerifyResult.Failed("Challenge expired");
        }
        
        // Check attempts
        challenge.Attempts++;
        // Attempts is incremented before the cap check and before any scoring, so even a too-early
        // call uses one of the three tries.
        if (challenge.Attempts > MaxAttempts)
        {
            _challenges.TryRemove(challengeId, out _);
            return TurnstileVerifyResult.Failed("Too many attempts");
        }
        
        // This is the server-measured age of the challenge. AnalyzeBehaviorEnhanced compares it
        // with the client-reported TimeToClickMs.
        var elapsedMs = elapsed.TotalMilliseconds;
        
        // Completion too fast - require the slider puzzle
        if (elapsedMs < MinTimeToVerifyMs)
        {
            // This early return happens before the ":behavioral" marker is written, so the
            // behavioral check can be repeated later within the attempt cap.
            return new TurnstileVerifyResult
            {
                Success = false,
                NeedsPuzzle = true,
                BehavioralScore = 0,
                Error = "Additional verification required"
            };
        }
        
        // Analyze behavioral signals
        var behaviorScore = AnalyzeBehaviorEnhanced(signals, elapsedMs, challengeId, challenge.Nonce);
        
        // Mark behavioral check as used (don't remove challenge yet - wait for slider)
        _usedChallenges[challengeId + ":behavioral"] = DateTime.UtcNow;
        
        // Pass threshold check
        if (behaviorScore >= BehavioralPassThreshold)
        {
            // Behavioral passed - remove challenge and issue token
            _challenges.TryRemove(challengeId, out _);
            
            // Generate verification token
            var token = WafChallengeService.GenerateSignedToken(WafChallengeService.CreateChallenge(), "captcha-verified", clientIp);
            // The token is built from a fresh WafChallengeService challenge, the
            // "captcha-verified" purpose and the client IP. This service's challenge was removed
            // just above, so the same id cannot succeed twice.
            return new TurnstileVerifyResult
            {
                Success = true,
                Token = token,
                BehavioralScore = behaviorScore
            };
        }
        
        // Behavioral failed, but don't remove challenge - allow slider as fallback
        challenge.BehavioralVerified = false;
        // The challenge stays in the map, but the ":behavioral" marker now rejects further
        // behavioral calls, which leaves VerifySlider as the only route to a token.
        return new TurnstileVerifyResult
        {
            Success = false,
            NeedsPuzzle = true,
            BehavioralScore = behaviorScore,
            Error = "Additional verification required"
        };
    }
    
    /// <summary>
    /// Verify slider puzzle (called after behavioral check fails or as alternative).
    /// </summary>
    public static TurnstileVerifyResult VerifySlider(string challengeId, string clientIp, int sliderPosition, SliderSignals sliderSignals)
    {
        // This lookup rejects the same cases as VerifyBehavioral, including a challenge already
        // consumed by a behavioral pass.
        if (string.IsNullOrEmpty(challengeId) || !_challenges.TryGetValue(challengeId, out var challenge))
            return TurnstileVerifyResult.Failed("Invalid challenge");
        
        // Check if slider verification was already done
        if (_usedChallenges.ContainsKey(challengeId + ":slider"))
            return TurnstileVerifyResult.Failed("Challenge already used");
        
        // Check expiry
        if (DateTime.UtcNow - challenge.CreatedAt > TimeSpan.FromMinutes(ChallengeExpiryMinutes))
        {
            _challenges.TryRemove(challengeId, out _);
            return TurnstileVerifyResult.Failed("Challenge expired");
        }
        
        // Check attempts
        challenge.Attempts++;
        // Because the counter is shared, one behavioral call followed by the puzzle leaves two
        // slider tries; the third slider call is the fourth attempt and removes the challenge.
        if (challenge.Attempts > MaxAttempts)
        {
            _challenges.TryRemove(challengeId, out _);
            return TurnstileVerifyResult.Failed("Too many attempts");
        }
        
        // Verify slider position
        if (Math.Abs(sliderPosition - challenge.SliderTarget) > SliderTolerance)
        {
            // A wrong position keeps the challenge but still uses up an attempt. For example, with
            // target 150, position 159 differs by 9, which exceeds the tolerance of 8.
            return new TurnstileVerifyResult
            {
                Success = false,
                NeedsPuzzle = true,
                Error = "Incorrect position, try again"
            };
        }
        
        // Analyze slider behavioral signals
        var sliderBehaviorScore = AnalyzeSliderBehaviorEnhanced(sliderSignals);
        
        // The slider pass mark is 52 on the 0..100 scale. A low score, like a wrong position,
        // keeps the challenge for another try within the cap.
        if (sliderBehaviorScore < 52)
        {
            return new TurnstileVerifyResult
            {
                Success = false,
                NeedsPuzzle = true,
                Error = "Please try again more carefully"
            };
        }
        
        // Success - remove challenge and issue token
        _challenges.TryRemove(challengeId, out _);
        // The marker is written after removal, so a repeated call with this id already fails at
        // the map lookup.
        _usedChallenges[challengeId + ":slider"] = DateTime.UtcNow;
        
        var token = WafChallengeService.GenerateSignedToken(WafChallengeService.CreateChallenge(), "captcha-verified", clientIp);
        
        // On this path BehavioralScore carries the slider score, not the mouse-behavior score.
        return new TurnstileVerifyResult
        {
            Success = true,
            Token = token,
            BehavioralScore = sliderBehaviorScore
        };
    }
    
    /// <summary>
    /// Enhanced behavioral analysis with more signals and better calibration.
    /// </summary>
    private static int AnalyzeBehaviorEnhanced(BehavioralSignals s, double serverElapsedMs, string challengeId, string challengeNonce)
    {
        // Positive evidence adds to score and bot evidence to botScore. The result is score minus
        // botScore, clamped to 0..100, so penalties from any section can cancel points from any
        // other.
        int score = 0;
        int botScore = 0; // Accumulate bot signals separately
        
        // === Mouse Movement Analysis (25 points max) ===
        if (s.MousePoints is { Count: >= 3 })
        {
            var pts = s.MousePoints;
            
            // Movement density (more movement = more human)
            if (pts.Count >= 5) score += 5;
            // Both count thresholds stack: 15 or more points give 8.
            if (pts.Count >= 15) score += 3;
            
            // Calculate total distance traveled
            double totalDistance = 0;
            // totalDistance is the summed length of all consecutive segments along the path.
            for (int i = 1; i < pts.Count; i++)
            {
                var dx = pts[i].X - pts[i - 1].X;
                var dy = pts[i].Y - pts[i - 1].Y;
                totalDistance += Math.Sqrt(dx * dx + dy * dy);
            }
            
            // Calculate straight-line distance (from first to last)
            var dx2 = pts[^1].X - pts[0].X;
            var dy2 = pts[^1].Y - pts[0].Y;
            var straightDistance = Math.Sqrt(dx2 * dx2 + dy2 * dy2);
            
            // Path efficiency: human paths are more roundabout
            if (straightDistance > 5)
            {
                // This ratio compares path length with net displacement. A 150-pixel path over a
                // 100-pixel displacement gives 1.5, which falls in both bands for 8 points; a
                // perfectly straight path gives 1.0 and earns nothing. The straightDistance > 5
                // guard keeps the divisor away from zero.
                var efficiency = totalDistance / straightDistance;
                if (efficiency > 1.1 && efficiency < 4.0) score += 5;
                if (efficiency > 1.2 && efficiency < 3.0) score += 3;
            }
            
            // Velocity variation - detect acceleration/deceleration
            if (pts.Count >= 4)
            {
                // Speed is pixels per timestamp unit. Segments with a zero or negative time step
                // are skipped, so duplicate or out-of-order timestamps never divide by zero.
                var speeds = new List<double>();
                for (int i = 1; i < pts.Count; i++)
                {
                    var dt = pts[i].T - pts[i - 1].T;
                    if (dt > 0)
                    {
                        var dx = pts[i].X - pts[i - 1].X;
                        var dy = pts[i].Y - pts[i - 1].Y;
                        speeds.Add(Math.Sqrt(dx * dx + dy * dy) / dt);
                    }
                }
                
                if (speeds.Count >= 3)
                {
                    // Calculate speed variance - humans have natural variation
                    var speedMean = speeds.Average();
                    // This is the population variance of the segment speeds; a value above 0.01
                    // adds 4.
                    var speedVar = speeds.Average(sp => Math.Pow(sp - speedMean, 2));
                    if (speedVar > 0.01) score += 4; // High variance = human
                    
                    // Detect smooth acceleration/deceleration
                    var accelerations = new List<double>();
                    // accelerations has one element fewer than speeds, so three or more speeds
                    // give at least two differences.
                    for (int i = 1; i < speeds.Count; i++)
                        accelerations.Add(speeds[i] - speeds[i - 1]);
                    
                    // Jerk (change in acceleration) - humans have smooth jerk
                    if (accelerations.Count >= 2)
                    {
                        // Despite its name, jerk here is the variance of the speed differences. A
                        // value strictly between 0.001 and 50 adds 5.
                        var jerk = accelerations.Count > 1 
                            ? accelerations.Average(a => Math.Pow(a - accelerations.Average(), 2))
                            : 0;
                        if (jerk > 0.001 && jerk < 50) score += 5; // Smooth acceleration
                    }
                }
            }
            
            // === DIRECTION CHANGE ENTROPY ===
            if (pts.Count >= 8)
            {
                // Calculate angle deltas (direction change between consecutive segments)
                var angleDeltas = new List<double>();
                for (int i = 2; i < pts.Count; i++)
                {
                    var v1x = pts[i - 1].X - pts[i - 2].X;
                    var v1y = pts[i - 1].Y - pts[i - 2].Y;
                    var v2x = pts[i].X - pts[i - 1].X;
                    var v2y = pts[i].Y - pts[i - 1].Y;
                    // Each delta is the turn between consecutive segments, from the difference of
                    // their Atan2 headings wrapped into -pi..pi. n points give n-2 deltas, so 8
                    // points give 6.
                    var angle = Math.Atan2(v2y, v2x) - Math.Atan2(v1y, v1x);
                    while (angle > Math.PI) angle -= 2 * Math.PI;
                    while (angle < -Math.PI) angle += 2 * Math.PI;
                    angleDeltas.Add(angle);
                }
                
                if (angleDeltas.Count >= 5)
                {
                    // Shannon entropy of direction change distribution
                    {
                        // Deltas fall into eight equal pi/4 bins spanning -pi..pi. A delta of 0
                        // (straight ahead) computes to bin 4, and the clamps keep exactly pi, or
                        // rounding at the edges, inside 0..7.
                        var directionSamples = new int[8];
                        foreach (var angle in angleDeltas)
                        {
                            var dirBin = (int)((angle + Math.PI) / (2 * Math.PI) * 8); // 8 direction bins
                            if (dirBin >= 8) dirBin = 7;
                            if (dirBin < 0) dirBin = 0;
                            directionSamples[dirBin]++;
                        }
                        
                        // Entropy in bits over eight bins ranges from 0 (every delta in one bin)
                        // to 3 (uniform). Deltas split evenly over four bins give 2.0, which lies
                        // in both bands for 5 + 3 points.
                        var entropy = 0.0;
                        foreach (var count in directionSamples)
                        {
                            if (count > 0)
                            {
                                var p = (double)count / angleDeltas.Count;
                                entropy -= p * Math.Log2(p);
                            }
                        }
                        
                        if (entropy > 0.8 && entropy < 2.8) score += 5;
                        if (entropy > 1.2 && entropy < 2.5) score += 3; // Optimal human range
                        // Entropy below 0.3 means nearly every turn fell in the same bin, as on a
                        // straight line or a constant curve.
                        if (entropy < 0.3) botScore += 5; // Too constant - bot
                    }
                }
            }
        }
        else
        {
            // A null list, or fewer than three points, skips all path, speed and entropy scoring.
            botScore += 10; // No movement data is suspicious
        }

        // === Time-based analysis with event flood detection ===
        if (s.MousePoints is { Count: >= 5 })
        {
            // Only positive time steps become intervals; zero or backward steps are dropped.
            var intervals = new List<double>();
            for (int i = 1; i < s.MousePoints.Count; i++)
            {
                var dt = s.MousePoints[i].T - s.MousePoints[i - 1].T;
                if (dt > 0) intervals.Add(dt);
            }

            if (intervals.Count >= 4)
            {
                var intervalMean = intervals.Average();
                var intervalStd = Math.Sqrt(intervals.Average(v => Math.Pow(v - intervalMean, 2)));
                // varianceRatio is the coefficient of variation of the intervals. Intervals 10,
                // 20, 10, 20 give mean 15, standard deviation 5 and ratio 0.33, which earns 8 + 4.
                var varianceRatio = intervalMean > 0 ? intervalStd / intervalMean : 0;

                if (varianceRatio > 0.15 && varianceRatio < 2.0) score += 8;
                if (varianceRatio > 0.3 && varianceRatio < 1.5) score += 4;

                // Intervals are rounded to whole units before distinct values are counted. For 10,
                // 20, 10, 20, two of four are distinct, so diversity is 0.5 and fails the strict >
                // 0.5 test.
                var uniqueIntervals = intervals.Select(v => Math.Round(v)).Distinct().Count();
                var diversity = (double)uniqueIntervals / intervals.Count;
                if (diversity > 0.5) score += 4;

                // Event flood detection
                if (varianceRatio < 0.05) botScore += 8; // Automated tools have constant timing
            }
        }

        // === JS-reported time vs server time ===
        if (s.TimeToClickMs > 0)
        {
            // A reported time of zero or less skips this section.
            var clientTime = s.TimeToClickMs;

            // A client time more than 2000 ms beyond the server-measured age adds 5 to botScore.
            // For example, a server age of 3000 ms with a client time of 5500 ms is penalized.
            if (clientTime > serverElapsedMs + 2000) botScore += 5;

            if (clientTime > 800 && clientTime < 15000) score += 4;
        }

        // === Fingerprint Consistency (20 points) ===
        var fpScore = 0;
        var fpSuspicious = 0;

        // The renderer string must be longer than five characters to earn points.
        if (!string.IsNullOrEmpty(s.WebGLRenderer) && s.WebGLRenderer.Length > 5)
            fpScore += 3;
        else
            fpSuspicious++;

        if (s.AudioFingerprint > 0) fpScore += 3;

        // Points require at least 360 wide and 480 high; the > 100 tests are met whenever those
        // are.
        if (s.ScreenWidth > 100 && s.ScreenHeight > 100
            && s.ScreenWidth >= 360 && s.ScreenHeight >= 480)
            fpScore += 2;

        // HasLanguages counts twice, here as an alternative to a nonzero offset and again on the
        // next check, so a browser reporting languages gets 4.
        if (s.TimezoneOffset != 0 || s.HasLanguages) fpScore += 2;

        if (s.HasLanguages) fpScore += 2;

        if (s.PluginCount > 0) fpScore += 2;

        if (s.ColorDepth >= 24) fpScore += 2;

        if (s.DevicePixelRatio > 0) fpScore += 2;

        // A renderer string paired with a canvas length under 50 adds 3 to botScore.
        if (!string.IsNullOrEmpty(s.WebGLRenderer) && s.CanvasLength < 50)
            botScore += 3;

        if (s.PluginCount > 20) botScore += 3;

        if (s.ScreenWidth > 10000 || s.ScreenHeight > 10000) botScore += 5;

        // The fingerprint checks above sum to at most 18 (3+3+2+2+2+2+2+2), so this cap of 20 is
        // not reached.
        score += Math.Min(fpScore, 20);

        // === Environment checks ===
        if (s.IsWebdriver) botScore += 15;
        else score += 4;

        // The webdriver and headless flags either add 4 to score or a penalty. The CDP and
        // automation-property flags can only penalize.
        if (s.IsHeadless) botScore += 10;
        else score += 4;
        if (s.HasCDP) botScore += 8;
        if (s.HasAutomationProps) botScore += 8;

        // === Human-like interaction patterns (15 points) ===
        if (s.HasScrolled) score += 2;
        // All eight interaction flags together add 15.
        if (s.HasFocusBlur) score += 2;
        if (s.HasTouchStart) score += 3;
        if (s.HasKeyboardEvent) score += 2;
        if (s.HasVisibilityChange) score += 2;
        if (s.HasResize) score += 1;
        if (s.HasContextMenu) score += 1;
        if (s.HasMouseDown) score += 2;

        // === NEW: Event Order Analysis (7 points) ===
        if (s.EventOrder is { Count: >= 2 })
        {
            if (s.EventOrder.Count > 0 &&
                s.EventOrder[0].Equals("mousemove", StringComparison.OrdinalIgnoreCase))
                score += 2;

            // IndexOf here is case-sensitive, unlike the first-event and distinct checks, and it
            // finds only the first occurrence of each name. Mousedown before click adds 3.
            var mdIdx = s.EventOrder.IndexOf("mousedown");
            var clickIdx = s.EventOrder.IndexOf("click");
            if (mdIdx >= 0 && clickIdx >= 0 && mdIdx < clickIdx)
                score += 3;

            // Three or more distinct names, ignoring case, add 2, so this section totals at most
            // 7.
            if (s.EventOrder.Distinct(StringComparer.OrdinalIgnoreCase).Count() >= 3)
                score += 2;
        }

        // === NEW: RAF Timing (3 points) ===
        if (s.RafTimingAvgMs > 0)
        {
            // An average frame time of 4 to 20 ms adds 3, and below 2 or above 50 adds 3 to
            // botScore. The ranges 2..4 and 20..50 are neutral, and zero or negative skips both
            // checks.
            if (s.RafTimingAvgMs >= 4 && s.RafTimingAvgMs <= 20)
                score += 3;
            if (s.RafTimingAvgMs < 2 || s.RafTimingAvgMs > 50)
                botScore += 3;
        }

        // === NEW: Honeypot (15 point penalty) ===
        if (s.HoneypotFilled)
            botScore += 15;

        // === NEW: Performance precision ===
        if (s.PerfNowPrecision >= 1) score += 2;

        // === Proof-of-Work Verification ===
        // Binding prevents replay attacks: SHA256(challengeId:challengeNonce:powNonce)
        if (s.PowNonce > 0 && !string.IsNullOrEmpty(challengeNonce))
        {
            // The hash input joins the id, the server nonce and the client nonce with colons. It
            // is hashed with SHA-256 over UTF-8 and compared as lowercase hex, so a nonce solved
            // for another challenge gives a different hash.
            try
            {
                // Bind nonce to the challenge to prevent replay attacks
                var boundInput = $"{challengeId}:{challengeNonce}:{s.PowNonce}";
                var powHash = System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(boundInput))).ToLowerInvariant();
                // Three leading zero hex digits are twelve zero bits, which about one nonce in
                // 4096 meets.
                if (powHash.StartsWith("000")) // powDifficulty = 3
                    score += 10; // Strong positive - real computation detected
                else
                    botScore += 8; // Wrong PoW = bot/solver
            }
            catch
            {
            }
        }
        else if (s.PowSolved && s.PowNonce <= 0)
        {
            // A claimed solve without a positive nonce adds 12 to botScore. A positive nonce is
            // judged only by its hash.
            botScore += 12; // Claimed solved with nonce=0 = solver
        }

        // === Calculate final score ===
        int finalScore = Math.Max(0, score - botScore);
        // For example, score 60 with botScore 15 gives 45, below the pass mark of 75; a larger
        // botScore floors the result at 0.
        return Math.Min(100, finalScore);
    }
    
    /// <summary>
    /// Enhanced slider behavior analysis with more signals and better bot detection.
    /// </summary>
    private static int AnalyzeSliderBehaviorEnhanced(SliderSignals s)
    {
        // This uses the same score-minus-botScore scheme as the behavioral analyzer, clamped to
        // 0..100 and compared with the slider pass mark of 52.
        int score = 0;
        int botScore = 0;
        
        if (s.TrackPoints is { Count: >= 3 })
        {
            var tps = s.TrackPoints;
            
            // === Track Position Analysis ===
            if (tps.Count >= 5) score += 10;
            if (tps.Count >= 15) score += 5;
            // The count thresholds stack, giving 20 for 30 or more points.
            if (tps.Count >= 30) score += 5;
            
            // Y-axis wobble (natural hand movement)
            var yValues = tps.Select(p => p.Y).ToList();
            var yMean = yValues.Average();
            // Despite its name, yVar is the standard deviation of Y in pixels. Y values 0, 2, 0, 2
            // give 1.0, which earns only 8 because > 1.0 is strict.
            var yVar = Math.Sqrt(yValues.Average(y => Math.Pow(y - yMean, 2)));
            
            if (yVar > 0.3) score += 8;
            if (yVar > 1.0) score += 5;
            if (yVar > 3.0) score += 2;
            
            // Too straight = bot
            if (yVar < 0.01 && tps.Count > 5) botScore += 10;
            
            // === Speed Analysis ===
            var speeds = new List<double>();
            // Speed counts horizontal movement only, as absolute X change per time unit.
            // Non-positive time steps are skipped.
            for (int i = 1; i < tps.Count; i++)
            {
                var dt = tps[i].T - tps[i - 1].T;
                if (dt > 0)
                {
                    var dx = Math.Abs(tps[i].X - tps[i - 1].X);
                    speeds.Add(dx / dt);
                }
            }
            
            if (speeds.Count >= 3)
            {
                // Speed variance - humans speed up/slow down naturally
                var speedMean = speeds.Average();
                var speedVar = speeds.Average(sp => Math.Pow(sp - speedMean, 2));
                
                if (speedVar > 0.005) score += 5;
                if (speedVar < 0.0001 && speeds.Count > 5) botScore += 5;
                
                // Compare speed at start and end
                var firstQuarter = Math.Max(1, speeds.Count / 4);
                var avgFirst = speeds.Take(firstQuarter).Average();
                var avgLast = speeds.TakeLast(firstQuarter).Average();
                
                if (avgLast < avgFirst * 0.8) score += 5; // Decelerate at end = human
            }
            
            // === Backtrack Detection ===
            bool hasBacktrack = false;
            // Starting at 2 leaves the step between the first two points unchecked. Any later
            // leftward step of more than 1.5 pixels adds 8, once.
            for (int i = 2; i < tps.Count; i++)
            {
                if (tps[i].X < tps[i - 1].X - 1.5)
                {
                    hasBacktrack = true;
                    break;
                }
            }
            if (hasBacktrack) score += 8;
            
            // === Interval / Event Flood Detection ===
            var intervals = new List<double>();
            for (int i = 1; i < tps.Count; i++)
            {
                var dt = tps[i].T - tps[i - 1].T;
                if (dt > 0) intervals.Add(dt);
            }
            
            if (intervals.Count >= 3)
            {
                var intMean = intervals.Average();
                var intStd = Math.Sqrt(intervals.Average(v => Math.Pow(v - intMean, 2)));
                // This is the coefficient of variation of the sampling intervals. Above 0.2 adds
                // 5; below 0.03 with more than five intervals adds 5 to botScore.
                var ivrComplexity = intMean > 0 ? intStd / intMean : 0;

                if (ivrComplexity > 0.2) score += 5;
                if (ivrComplexity < 0.03 && intervals.Count > 5) botScore += 5; // Uniform = flood
            }
            
            // === Release Jitter ===
            if (tps.Count >= 2)
            {
                // This measures the X distance of the final step. A small nonzero adjustment
                // between 0.5 and 10 pixels adds 3.
                var releaseJitter = Math.Abs(tps[^1].X - tps[^2].X);
                if (releaseJitter > 0.5 && releaseJitter < 10) score += 3;
            }
        }
        else
        {
            // Use summary signals when track points not available
            if (s.TrackPointCount > 5) score += 10;
            // Without a point list, client-reported summaries are scored instead, for up to 60
            // points, and none of them can add to botScore.
            if (s.TrackPointCount > 15) score += 8;
            if (s.DragDurationMs > 200 && s.DragDurationMs < 10000) score += 10;
            if (s.YVariance > 0.5) score += 10;
            if (s.SpeedVariance > 0.5) score += 5;
            if (s.HasDeceleration) score += 5;
            if (s.HasBacktrack) score += 8;
            if (s.ReleaseJitter > 0) score += 4;
        }

        // Duration check
        if (s.DragDurationMs > 250 && s.DragDurationMs < 10000)
            score += 10;
        
        // Too fast = likely bot
        if (s.DragDurationMs < 120) botScore += 15;
        // The penalties stack: a 40 ms drag adds 15 + 20 = 35 to botScore.
        if (s.DragDurationMs < 50) botScore += 20;
        
        int finalScore = Math.Max(0, score - botScore);
        return Math.Min(100, finalScore);
    }
    
    /// <summary>
    /// Cleanup old challenges.
    /// </summary>
    public static void Cleanup()
    {
        // Challenges expire after five minutes and used markers after ten.
        var now = DateTime.UtcNow;
        var expiry = now.AddMinutes(-5);
        var usedExpiry = now.AddMinutes(-10);
        
        // Remove expired challenges
        foreach (var kvp in _challenges)
        {
            // ConcurrentDictionary allows removal while it is being enumerated; entries added
            // concurrently may or may not be visited.
            if (kvp.Value.CreatedAt < expiry)
                _challenges.TryRemove(kvp.Key, out _);
        }
        
        // Remove old used challenge records
        foreach (var kvp in _usedChallenges)
        {
            if (kvp.Value < usedExpiry)
                _usedChallenges.TryRemove(kvp.Key, out _);
        }
    }
    
    /// <summary>
    /// This is the server-side state for one challenge. All fields are init-only except Attempts
    /// and BehavioralVerified, which the verify methods change on the shared instance.
    /// </summary>
    private sealed class TurnstileChallenge
    {
        public int SliderTarget { get; init; }
        public int PuzzleWidth { get; init; }
        public int PowDifficulty { get; init; }
        public string Nonce { get; init; } = string.Empty;
        public DateTime CreatedAt { get; init; }
        public int Attempts { get; set; }
        public bool BehavioralVerified { get; set; }
    }
    
    /// <summary>
    /// Challenge data returned to client.
    /// </summary>
    public sealed class TurnstileChallengeData
    {
        public string ChallengeId { get; set; } = string.Empty;
        public int SliderTarget { get; set; }
        public int PuzzleWidth { get; set; }
        public int PowDifficulty { get; set; }
        public string Nonce { get; set; } = string.Empty;
    }
    
    /// <summary>
    /// Behavioral signals collected from JavaScript.
    /// </summary>
    public sealed class BehavioralSignals
    {
        /// <summary>
        /// A null list, or fewer than three points, counts as no movement and adds 10 to botScore.
        /// </summary>
        public List<TrackPoint>? MousePoints { get; set; }
        /// <summary>
        /// This is client-reported milliseconds, compared with the server-measured challenge age;
        /// zero or less is ignored.
        /// </summary>
        public long TimeToClickMs { get; set; }
        public bool IsWebdriver { get; set; }
        public bool HasLanguages { get; set; }
        public bool IsHeadless { get; set; }
        public int PluginCount { get; set; }
        
        // Fingerprint signals
        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }
        public int ColorDepth { get; set; }
        public double DevicePixelRatio { get; set; }
        public int TimezoneOffset { get; set; }
        public int CanvasLength { get; set; }
        public string? WebGLRenderer { get; set; }
        public double AudioFingerprint { get; set; }
        
        // Environment signals
        public bool HasCDP { get; set; }
        public bool HasAutomationProps { get; set; }
        
        // Interaction signals
        public bool HasScrolled { get; set; }
        public bool HasFocusBlur { get; set; }
        public bool HasTouchStart { get; set; }
        public bool HasKeyboardEvent { get; set; }
        public bool HasVisibilityChange { get; set; }
        public bool HasResize { get; set; }
        public bool HasContextMenu { get; set; }
        public bool HasMouseDown { get; set; }
        
        // === Advanced Signals ===
        public List<string>? EventOrder { get; set; }
        /// <summary>
        /// An average of 4 to 20 ms scores, values below 2 or above 50 are penalized, and zero
        /// means not reported.
        /// </summary>
        public double RafTimingAvgMs { get; set; }
        public bool HoneypotFilled { get; set; }
        
        // === Timing and proof-of-work signals ===
        public int PerfNowPrecision { get; set; }
        public bool PowSolved { get; set; }
        /// <summary>
        /// This is the client's proof-of-work answer, hashed with the challenge id and nonce; zero
        /// or negative means none was supplied.
        /// </summary>
        public long PowNonce { get; set; }
        
        // Additional signals from JS (may be populated)
        public int MouseMoveCount { get; set; }
        public bool HasMouseCurve { get; set; }
        public double MouseVarianceX { get; set; }
        public double MouseVarianceY { get; set; }
        public bool HasPlugins { get; set; }
    }
    
    /// <summary>
    /// Slider puzzle signals.
    /// </summary>
    public sealed class SliderSignals
    {
        /// <summary>
        /// When this is null or has fewer than three points, the summary fields below are scored
        /// instead.
        /// </summary>
        public List<TrackPoint>? TrackPoints { get; set; }
        public long DragDurationMs { get; set; }
        public int TrackPointCount { get; set; }
        public double YVariance { get; set; }
        public double SpeedVariance { get; set; }
        public bool HasDeceleration { get; set; }
        public bool HasBacktrack { get; set; }
        public double ReleaseJitter { get; set; }
    }
    
    /// <summary>
    /// Verification result.
    /// </summary>
    public sealed class TurnstileVerifyResult
    {
        public bool Success { get; set; }
        public bool NeedsPuzzle { get; set; } // Requires slider verification
        public string? Token { get; set; }
        public int BehavioralScore { get; set; }
        public string? Error { get; set; }
        
        /// <summary>
        /// Failed leaves NeedsPuzzle false, unlike the retryable results, which set it to true.
        /// </summary>
        public static TurnstileVerifyResult Failed(string error) => new() { Success = false, Error = error };
    }
}
