/*
 * Runs an airplane-mode on/off cycle and keeps a persisted pending flag, so an interrupted cycle
 * can be finished later. AirplaneModeRotation lets only one rotation or recovery run at a time,
 * and it reads, sets, saves and publishes state through the delegates it is given.
 * RootAirplaneModeCommands has the same Func<bool, Task> shape as the rotation's setter, and it
 * keeps a remembered order for falling back between two shell command paths.
 * AirplaneRotationSchedule works out when the next rotation is due, and AirplaneRotationGuard
 * decides whether rotating is allowed and releases tunnel sockets.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelleLia.Enums;
using WelleLia.Services;
using WelleLia.StaticContent;
using Newtonsoft.Json;

namespace WelleLia.Mobile.Airplane;

/// <summary>Serializes alternating airplane-mode state writes for one rotating client.</summary>
public sealed class AirplaneModeRotation(
  Func<bool?> readEnabled, Func<bool, Task> setEnabled, Action<bool> savePending, Action<bool> publishOff,
  Action<string> log, bool recoveryPending = false, Func<int, Task>? delay = null,
  Func<long>? elapsedMilliseconds = null) {
  private const int RotationCooldownMilliseconds = 7000;
  private const int DefaultDelayMilliseconds = 3000;
  private readonly Func<int, Task> _delay = delay ?? Task.Delay;
  private readonly Func<long> _elapsedMilliseconds = elapsedMilliseconds ?? (() => Environment.TickCount64);
  private readonly SemaphoreSlim _gate = new(1, 1);
  /// <summary>
  /// A field initializer cannot read _elapsedMilliseconds, so the clock fallback is repeated here.
  /// Starting from the construction time also blocks any rotation during the first cooldown.
  /// </summary>
  private long _lastEnableRequestedAt = (elapsedMilliseconds ?? (() => Environment.TickCount64)).Invoke();
  /// <summary>
  /// Volatile because RecoveryPending and the fast path in RecoverAsync read it without holding the
  /// gate.
  /// </summary>
  private volatile bool _pending = recoveryPending;
  public bool RecoveryPending => _pending;
  /// <summary>Enables airplane mode for the requested delay, then verifies that it is off again.</summary>
  public async Task<bool> RotateAsync(int delayMilliseconds, Action? onStarting = null) {
    // A zero timeout means a second caller gets false at once instead of queuing behind a running
    // rotation.
    if (!await _gate.WaitAsync(0).ConfigureAwait(false)) return false;
    try {
      // An unfinished earlier cycle is only recovered here; no new enable is issued.
      if (_pending) return await EnsureOffAsync().ConfigureAwait(false);
      // The test is inclusive. With the last request at 10000 ms, a call at 17000 is skipped and a
      // call at 17001 goes ahead.
      if (_elapsedMilliseconds() - _lastEnableRequestedAt <= RotationCooldownMilliseconds) {
        log("Rotation skipped: seven-second cooldown is still active.");
        return false;
      }
      // Both true and an unreadable state (null) refuse to start.
      if (ReadEnabled() != false) return false;
      // Pending is persisted before enabling, so a crash in the middle of the cycle leaves a
      // record that recovery is needed.
      savePending(true);
      _pending = true;
      publishOff(false);
      try {
        onStarting?.Invoke();
        // The timestamp is taken before setEnabled, so even a failed enable starts the cooldown.
        _lastEnableRequestedAt = _elapsedMilliseconds();
        await setEnabled(true).ConfigureAwait(false);
        // Zero or a negative value becomes 3000 ms, 200000 is capped to 120000, and 5000 is used
        // as given.
        await _delay(delayMilliseconds <= 0 ? DefaultDelayMilliseconds : Math.Min(delayMilliseconds, 120000)).ConfigureAwait(false);
      } catch (Exception ex) { log("Rotation interrupted: " + ex.GetType().Name + ": " + ex.Message); }
      finally { await EnsureOffAsync().ConfigureAwait(false); }
      // Errors in enabling or waiting are logged, and the finally block still tries to turn the
      // mode off. The result is true only if that verification cleared pending.
      return !_pending;
    } finally { _gate.Release(); }
  }
  public async Task<bool> RecoverAsync() {
    if (!_pending) return true;
    if (!await _gate.WaitAsync(0).ConfigureAwait(false)) return false;
    // Pending is checked again inside the gate, because another caller may have cleared it in the
    // meantime.
    try { return !_pending || await EnsureOffAsync().ConfigureAwait(false); }
    finally { _gate.Release(); }
  }
  /// <summary>
  /// Makes up to three disable attempts. A setter exception does not skip the polling, since the
  /// mode may have changed anyway. On failure pending stays set, so later rotations only retry
  /// recovery.
  /// </summary>
  private async Task<bool> EnsureOffAsync() {
    publishOff(false);
    for (var attempt = 1; attempt <= 3; attempt++) {
      try { await setEnabled(false).ConfigureAwait(false); }
      catch (Exception ex) { log($"Airplane mode off attempt {attempt}: {ex.GetType().Name}: {ex.Message}"); }
      if (await WaitForOffAsync().ConfigureAwait(false)) {
        savePending(false);
        _pending = false;
        publishOff(true);
        log("Airplane mode off verified.");
        return true;
      }
      log($"Airplane mode off attempt {attempt} was not confirmed.");
    }
    log("Airplane mode recovery remains pending; new rotations are blocked.");
    return false;
  }
  private async Task<bool> WaitForOffAsync() {
    var consecutiveMatches = 0;
    for (var poll = 0; poll < 20; poll++) {
      await _delay(500).ConfigureAwait(false);
      // Either a true or a null reading resets the streak. Reads of false, false, true, false,
      // false, false confirm on the sixth poll, about 3 s in; the limit is 20 polls, about 10 s.
      consecutiveMatches = ReadEnabled() == false ? consecutiveMatches + 1 : 0;
      if (consecutiveMatches >= 3) return true;
    }
    return false;
  }
  private bool? ReadEnabled() {
    try { return readEnabled(); }
    catch (Exception ex) { log("Unable to read airplane mode: " + ex.GetType().Name + ": " + ex.Message); return null; }
  }
}
internal static class AirplaneRotationGuard {
  internal static bool CanRotate()
    => StaticValues.sessionStatus.UserTunnel.Any() || JalvolorClient.ConnectionStatus != ConnectionStatus.Connected;
  internal static void ReleaseTunnelSockets() {
    try {
      var sockets = StaticValues.sessionStatus.UserTunnel.Select(x => x.Value.UserRelayId).ToList();
      // Sends the relay ids of every tunnel as a JSON list. Nothing is sent when there are no
      // tunnels, and failures are swallowed.
      if (sockets.Count > 0) SocketClientToWeb.Send("DisposeSockets", JsonConvert.SerializeObject(sockets));
    } catch { }
  }
}
public sealed record AirplaneRotationStatus(AirplaneRotationState State, DateTime? NextRotationAt = null) {
  /// <summary>
  /// Rounded up and never negative: 2.1 s left gives 3, and a past or missing time gives 0.
  /// </summary>
  public int RemainingSeconds(DateTime now) => NextRotationAt is { } next
    ? (int)Math.Max(0, Math.Ceiling((next - now).TotalSeconds)) : 0;
}
public sealed class AirplaneRotationSchedule {
  private DateTime? _nextRotationAt;
  private int _intervalMilliseconds;
  private DateTime _lastRotationAt;
  public AirplaneRotationStatus Update(DateTime now, bool sessionRunning, bool enabled,
      int intervalMilliseconds, DateTime lastRotationAt, bool canRotate, bool rotating) {
    // Checks run in priority order. Each non-scheduled state clears the stored target, so the next
    // Scheduled call computes a fresh one.
    if (!sessionRunning || !enabled) return Reset(AirplaneRotationState.Disabled);
    if (intervalMilliseconds <= 0) return Reset(AirplaneRotationState.InvalidInterval);
    if (rotating) return Reset(AirplaneRotationState.Rotating);
    if (!canRotate) return Reset(AirplaneRotationState.WaitingForTunnel);
    // The target is recomputed only when it is new or its inputs changed, so repeated calls keep
    // the same time. For example, with the last rotation at 12:00:00, now at 12:00:03 and a 2000
    // ms interval, 12:00:05 is raised to 12:00:08.
    if (_nextRotationAt is null || _intervalMilliseconds != intervalMilliseconds || _lastRotationAt != lastRotationAt) {
      _intervalMilliseconds = intervalMilliseconds;
      _lastRotationAt = lastRotationAt;
      _nextRotationAt = now.AddMilliseconds(intervalMilliseconds);
      var earliest = lastRotationAt.AddSeconds(8);
      if (_nextRotationAt < earliest) _nextRotationAt = earliest;
    }
    return new(AirplaneRotationState.Scheduled, _nextRotationAt);
  }
  public AirplaneRotationStatus Reset(AirplaneRotationState state = AirplaneRotationState.Disabled) {
    _nextRotationAt = null;
    return new(state);
  }
}
/// <summary>Prefers the connectivity command, then falls back to the legacy settings broadcast.</summary>
internal sealed class RootAirplaneModeCommands(
  Func<string, int, Task<bool>> run, Func<bool?> readEnabled, Action<bool> savePreferLegacy,
  bool preferLegacy = false) {
  internal const int ConnectivityTimeoutMilliseconds = 1000;
  internal const int LegacyTimeoutMilliseconds = 2000;
  private bool _preferLegacy = preferLegacy;
  public async Task SetEnabledAsync(bool enabled) {
    // When one path fails and the other succeeds, the preference switches so the working path is
    // tried first next time. If neither path confirms, an IOException is thrown.
    if (_preferLegacy) {
      if (await TryLegacyAsync(enabled).ConfigureAwait(false)) return;
      if (await TryConnectivityAsync(enabled).ConfigureAwait(false)) { RememberPreference(false); return; }
    } else {
      if (await TryConnectivityAsync(enabled).ConfigureAwait(false)) return;
      RememberPreference(true);
      if (await TryLegacyAsync(enabled).ConfigureAwait(false)) return;
    }
    throw new IOException("Root airplane mode " + (enabled ? "enable" : "disable") + " was not confirmed.");
  }
  private async Task<bool> TryConnectivityAsync(bool enabled) {
    var state = enabled ? "enable" : "disable";
    // Success needs both a true command result and a readback that matches the requested state.
    return await run("cmd connectivity airplane-mode " + state, ConnectivityTimeoutMilliseconds).ConfigureAwait(false)
      && readEnabled() == enabled;
  }
  private async Task<bool> TryLegacyAsync(bool enabled) {
    var settingValue = enabled ? "1" : "0";
    var boolValue = enabled ? "true" : "false";
    return await run(
      $"settings put global airplane_mode_on {settingValue} && " +
      $"am broadcast -f 0x10000000 -a android.intent.action.AIRPLANE_MODE --ez state {boolValue}",
      LegacyTimeoutMilliseconds).ConfigureAwait(false) && readEnabled() == enabled;
  }
  private void RememberPreference(bool preferLegacy) {
    _preferLegacy = preferLegacy;
    // A persistence failure is ignored, but the in-memory preference still changes.
    try { savePreferLegacy(preferLegacy); } catch { }
  }
}
