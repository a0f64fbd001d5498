/*
 * Drives a serial-attached AT command modem. It opens a port, and when no name is given it first
 * probes every listed COM port with a bare "AT". Commands are sent one at a time under a
 * semaphore, either reading whatever arrived after a fixed delay or polling until a final result
 * code appears. RotateIPAsync runs a filtered, ordered list of steps, retries each one, and
 * substitutes values captured by earlier steps into later commands as _key_ placeholders.
 * ConnectAsync must run first, because the send methods assume an open port.
 */
using System.Text.RegularExpressions;
using WelleLia.Services.StickRequest;
using Newtonsoft.Json;

namespace WelleLia.Services.StickRequest
{
    public class AtCommandExecutor : IDisposable
    {
        private System.IO.Ports.SerialPort? _port;
        private bool _disposed;
        /// <summary>
        /// Count 1 makes this a mutex usable across awaits, so one command's discard, write and
        /// read never interleave with another's.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);

        /// <summary>
        /// Connects to the specified COM port. If portName is null or empty, it auto-detects a USB AT modem.
        /// </summary>
        public async Task ConnectAsync(string portName, int baudRate = 115200)
        {
            // An already open port is kept, even if a different port name is passed.
            if (_port is not null && _port.IsOpen) return;

            if (string.IsNullOrWhiteSpace(portName))
            {
                // An empty or whitespace name triggers the scan at the same baud rate; the scan
                // result becomes the port name.
                portName = await AutoDetectPortAsync(baudRate).ConfigureAwait(false);
                if (portName is null)
                    throw new InvalidOperationException("[AT] No AT command modem found. Please connect the device via USB and configure the COM port name.");
            }

            // 8N1 framing; NewLine makes WriteLine end each command with CR LF.
            _port = new System.IO.Ports.SerialPort(portName, baudRate, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One)
            {
                ReadTimeout = 5000,
                WriteTimeout = 3000,
                NewLine = "\r\n"
            };
            _port.Open();
        }

        /// <summary>
        /// Auto-detects an AT command modem on any available COM port.
        /// </summary>
        public async Task<string?> AutoDetectPortAsync(int baudRate = 115200)
        {
            // Ports are tried in the order GetPortNames returns them, and the first one answering
            // OK is chosen.
            var ports = System.IO.Ports.SerialPort.GetPortNames();
            foreach (var p in ports)
            {
                System.IO.Ports.SerialPort? test = null;
                try
                {
                    test = new System.IO.Ports.SerialPort(p, baudRate, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One)
                    {
                        ReadTimeout = 1500,
                        WriteTimeout = 1000,
                        NewLine = "\r\n"
                    };
                    test.Open();
                    // Stale input is dropped, then after a 600 ms wait whatever has arrived is
                    // read without blocking, so a modem slower than that is passed over.
                    test.DiscardInBuffer();
                    test.WriteLine("AT");
                    await Task.Delay(600).ConfigureAwait(false);
                    string response = test.ReadExisting();
                    test.Close();

                    // Any reply containing OK anywhere, in any case, counts as a modem.
                    if (response.Contains("OK", StringComparison.OrdinalIgnoreCase))
                        return p;
                }
                catch
                {
                    // Port is busy, inaccessible, or is not an AT modem; skip it
                }
                finally
                {
                    // Cleanup errors are swallowed so one bad port does not end the scan.
                    try
                    {
                        if (test?.IsOpen == true) test.Close();
                        test?.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Sends the specified AT command and returns the raw response string.
        /// </summary>
        /// <param name="command">AT command string (e.g., "AT+CFUN=1,1")</param>
        /// <param name="readDelayMs">Milliseconds to wait for the modem response.</param>
        public async Task<string> SendCommandAsync(string command, int readDelayMs = 500)
        {
            await _lock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Dropping buffered input keeps unsolicited notifications and late replies to
                // earlier commands out of this reply.
                _port!.DiscardInBuffer();
                _port.WriteLine(command);
                // There is no check for a final result, so a reply still arriving after
                // readDelayMs is cut short.
                await Task.Delay(readDelayMs).ConfigureAwait(false);
                return _port.ReadExisting();
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Sends an AT command and waits until a final result is received.
        /// Asynchronous modem notifications and intermediate lines are preserved.
        /// </summary>
        public async Task<string> SendCommandUntilFinalAsync(string command, TimeSpan timeout)
        {
            await _lock.WaitAsync().ConfigureAwait(false);
            try
            {
                _port!.DiscardInBuffer();
                _port.WriteLine(command);
                var buffer = new System.Text.StringBuilder();
                // Input is polled every 100 ms and the whole buffer is re-matched each time; on
                // timeout the partial text is returned without an exception.
                var deadline = DateTime.UtcNow + timeout;
                while (DateTime.UtcNow < deadline)
                {
                    await Task.Delay(100).ConfigureAwait(false);
                    buffer.Append(_port.ReadExisting());
                    // Example: a buffer of "\r\n+CSQ: 20,99\r\n\r\nOK\r\n" matches at "\nOK", so
                    // the loop ends after that poll.
                    if (FinalResult.IsMatch(buffer.ToString())) break;
                }
                return buffer.ToString();
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Executes the multi-step AT sequence.
        /// </summary>
        public async Task RotateIPAsync(List<UsbDeviceHttpStep> steps)
        {
            // A step is kept if its executor type is "at-command" (any case) or it has AT command
            // text, and steps run by ascending Order.
            var atSteps = steps
                .Where(s => string.Equals(s.ExecutorType, "at-command", StringComparison.OrdinalIgnoreCase) ||
                           !string.IsNullOrEmpty(s.AtCommand))
                .OrderBy(s => s.Order)
                .ToList();

            // Every capture key from every step starts as an empty string, so a placeholder whose
            // value is not yet captured is replaced by nothing rather than left in the command.
            var values = new Dictionary<string, string>();
            var keys = atSteps
                .SelectMany(s => ParsePatterns(s.StoreResponseValuesRegexPatterns).Keys)
                .Distinct()
                .ToList();
            foreach (var key in keys) values[key] = string.Empty;

            foreach (var step in atSteps)
            {
                if (string.IsNullOrWhiteSpace(step.AtCommand)) continue;
                var command = step.AtCommand;
                // Example: values {"cid": "1"} turn "AT+CGACT=1,_cid_" into "AT+CGACT=1,1".
                foreach (var pair in values)
                    command = command.Replace($"_{pair.Key}_", pair.Value);
                int attempt = 0;
                bool success = false;
                // A MaxRetries of zero or less still gives one attempt.
                while (attempt < Math.Max(1, step.MaxRetries) && !success)
                {
                    attempt++;
                    try
                    {
                        var response = await SendCommandUntilFinalAsync(command, CommandTimeout).ConfigureAwait(false);
                        // A reply without the expected text counts as a failed attempt. No values
                        // are captured, and the step waits RetryDelayMs (1000 ms when not
                        // positive) unless this was the last attempt.
                        if (!string.IsNullOrEmpty(step.AtExpectedResponse) &&
                            !response.Contains(step.AtExpectedResponse, StringComparison.OrdinalIgnoreCase))
                        {
                            if (attempt < Math.Max(1, step.MaxRetries)) await Task.Delay(step.RetryDelayMs > 0 ? step.RetryDelayMs : 1000).ConfigureAwait(false);
                            continue;
                        }
                        // Each pattern's first capture group is stored under its key; a pattern
                        // with no group or no match leaves the earlier value.
                        foreach (var capture in ParsePatterns(step.StoreResponseValuesRegexPatterns))
                        {
                            var match = Regex.Match(response, capture.Value);
                            if (match.Success && match.Groups.Count > 1)
                                values[capture.Key] = match.Groups[1].Value;
                        }
                        success = true;
                    }
                    catch (Exception ex)
                    {
                        // On the last attempt, port-related exceptions propagate and end the whole
                        // sequence; any other exception only abandons this step.
                        if (attempt >= Math.Max(1, step.MaxRetries))
                        {
                            if (ex is InvalidOperationException or IOException or UnauthorizedAccessException) throw;
                            break;
                        }
                        await Task.Delay(step.RetryDelayMs > 0 ? step.RetryDelayMs : 1000).ConfigureAwait(false);
                    }
                }
                _ = success;
                // Runs after every step that had a command, whether it succeeded or not.
                if (step.DelayAfterMs > 0) await Task.Delay(step.DelayAfterMs).ConfigureAwait(false);
            }
        }

        private static Dictionary<string, string> ParsePatterns(string? json)
        {
            // A null, blank or malformed JSON object of key-to-regex pairs yields an empty map, so
            // the step captures nothing instead of failing.
            if (string.IsNullOrWhiteSpace(json)) return new();
            try { return JsonConvert.DeserializeObject<Dictionary<string, string>>(json) ?? new(); } catch { return new(); }
        }

        /// <summary>
        /// Matches OK, ERROR, +CME/+CMS ERROR with detail, NO CARRIER, BUSY or NO ANSWER at the
        /// text start or after a CR or LF; it is not anchored at the end.
        /// </summary>
        private static readonly Regex FinalResult = new(@"(^|\r|\n)(OK|ERROR|\+CME ERROR:[^\r\n]*|\+CMS ERROR:[^\r\n]*|NO CARRIER|BUSY|NO ANSWER)\r?\n?", RegexOptions.Compiled);
        /// <summary>
        /// Each attempt in RotateIPAsync may wait up to this long.
        /// </summary>
        private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Fetches the modem model for UI display (non-critical).
        /// </summary>
        public async Task<string> ProbeModelAsync()
        {
            try
            {
                var response = await SendCommandAsync("AT+GMM", 500).ConfigureAwait(false);
                // Returns the raw reply, including any echo or trailing OK the modem sends, with
                // only outer whitespace trimmed.
                return response.Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Pings the AT command port to verify it is still actively attached.
        /// </summary>
        public async Task<bool> PingAsync()
        {
            try
            {
                // A 300 ms wait; any exception, including a port that was never opened, yields
                // false.
                var response = await SendCommandAsync("AT", 300).ConfigureAwait(false);
                return response.Contains("OK", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        public void Dispose()
        {
            // Repeat calls do nothing, and port errors are swallowed so the semaphore is still
            // disposed.
            if (_disposed) return;
            _disposed = true;
            try
            {
                if (_port?.IsOpen == true) _port.Close();
                _port?.Dispose();
            }
            catch
            {
            }
            _lock.Dispose();
        }
    }
}
