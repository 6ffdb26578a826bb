using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace Fenrevel.SignaLink
{
    /// <summary>
    /// Talks to the SNAP Stick and the nodes beyond it through snapCom.py, which runs under the
    /// application's Python with one JSON object a line on its stdin and stdout. Callbacks and
    /// events run on background threads.
    /// </summary>
    public class PythonCommunicator
    {
        /// <summary>How long a node has to answer a call before it is resent or given up.</summary>
        private const int ResponseTimeoutMs = 2000;

        /// <summary>How long RequestErrors hands on the receivers' answers.</summary>
        private const int ErrorListenMs = 5000;

        /// <summary>SpyUploader.py's result code for a node that never answered.</summary>
        private const int UploadNoAnswer = 1;

        private readonly IApplicationFilesystem _filesystem;
        private readonly ILogger _logger;
        private readonly object _sync = new object();

        // Calls to one node go out one at a time, so an answer belongs to the first call waiting.
        private readonly Dictionary<string, Queue<Call>> _calls = new Dictionary<string, Queue<Call>>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Listener> _listeners = new List<Listener>();
        private readonly Dictionary<int, (Action<int> OnComplete, Action<float> OnProgress)> _uploads = new Dictionary<int, (Action<int>, Action<float>)>();
        private Listener _broadcast;
        private Process _process;
        private bool _connected;
        private string _error;
        private int _uploadId;

        public PythonCommunicator(IApplicationFilesystem filesystem, ILogger logger)
        {
            _filesystem = filesystem;
            _logger = logger;
        }

        public event EventHandler<SnapErrorEventArgs> Error;

        public event EventHandler SerialConnected;

        /// <summary>The stick's link was lost while running; never raised by Stop or CleanStop.</summary>
        public event EventHandler SerialDisconnected;

        public string Port { get; set; }

        /// <summary>The SNAP Stick's own address, known once SerialConnected is raised.</summary>
        public string BridgeAddress { get; private set; }

        public bool UsingLicense { get; private set; }

        /// <summary>
        /// Starts snapCom.py on Port, with the licence file named after the given bridge address
        /// when there is one. SerialConnected follows once the port is open; Error when it can't be.
        /// </summary>
        public void Start(string license = null)
        {
            var arguments = new List<string> { _filesystem.SnapPythonScriptPath, Port };
            if (license != null)
            {
                arguments.Add(Path.Combine(_filesystem.LicenseFilePath, license));
            }

            // Each argument is quoted, so a path with spaces (the ProgramData folder) stays whole.
            var info = new ProcessStartInfo(_filesystem.PythonExecutablePath ?? string.Empty,
                string.Join(" ", arguments.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            UsingLicense = license != null;
            Process process;
            try
            {
                process = Process.Start(info);
            }
            catch (Exception e) when (e is Win32Exception || e is InvalidOperationException)
            {
                _logger.LogError("Unable to start the SNAP communication: " + e.Message);
                Error?.Invoke(this, new SnapErrorEventArgs(e.Message));
                return;
            }

            lock (_sync)
            {
                _process = process;
                _connected = false;
                _error = null;
            }

            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data != null)
                {
                    _logger.LogError("snapCom.py: " + e.Data);
                }
            };
            process.BeginErrorReadLine();
            new Thread(() => Read(process)) { IsBackground = true, Name = "snapCom.py" }.Start();
        }

        /// <summary>Ends the script without waiting for it; what is still waiting is dropped.</summary>
        public void Stop()
        {
            Close(Detach());
        }

        /// <summary>Ends the script and returns once it has exited and let go of the port.</summary>
        public void CleanStop()
        {
            Process process = Detach();
            Close(process);
            if (process != null && !process.WaitForExit(5000))
            {
                process.Kill();
                process.WaitForExit();
            }
        }

        /// <summary>
        /// Calls one function on the node and hands its return value to onResponse; after retry
        /// resends that went unanswered, onTimeout is called instead.
        /// </summary>
        public void ExecuteCommandWithResponse(string address, string command, Action<Message> onResponse = null,
            Action onTimeout = null, string args = null, int retry = 0)
        {
            var call = new Call { Address = address, Command = command, Args = args, OnResponse = onResponse, OnTimeout = onTimeout, RetriesLeft = retry };
            call.Timer = new Timer(_ => OnTimeout(call));
            lock (_sync)
            {
                if (!_calls.TryGetValue(address, out Queue<Call> queue))
                {
                    _calls[address] = queue = new Queue<Call>();
                }

                queue.Enqueue(call);
                if (queue.Count == 1)
                {
                    Send(call);
                }
            }
        }

        /// <summary>
        /// Multicasts the function to every node and hands on each answer until timeoutMs has
        /// passed, then calls onEnd.
        /// </summary>
        public void ExecuteCommandWithMultipleResponse(string command, Action<Message> onResponse, Action onEnd, int timeoutMs)
        {
            lock (_sync)
            {
                _broadcast = Listen(command, onResponse, onEnd, timeoutMs);
            }
        }

        /// <summary>Stops handing on the answers of the last multicast, without its onEnd.</summary>
        public void EndBroadcastListening()
        {
            lock (_sync)
            {
                if (_broadcast != null)
                {
                    _broadcast.Timer.Dispose();
                    _listeners.Remove(_broadcast);
                    _broadcast = null;
                }
            }
        }

        /// <summary>Asks every receiver for its events (readErrors) and hands on each answer.</summary>
        public void RequestErrors(Action<Message> onResponse)
        {
            lock (_sync)
            {
                Listen("readErrors", onResponse, null, ErrorListenMs);
            }
        }

        /// <summary>
        /// Uploads the image file to the node (SpyUploader.py): onProgress gets the fraction the
        /// node has taken, onComplete the result, 3 when it took the whole image.
        /// </summary>
        public void StartFirmwareUpdate(string address, string path, Action<int> onComplete, Action<float> onProgress)
        {
            bool sent;
            lock (_sync)
            {
                int id = ++_uploadId;
                _uploads[id] = (onComplete, onProgress);
                sent = Write(new { op = "upload", id, addr = address, path });
                if (!sent)
                {
                    _uploads.Remove(id);
                }
            }

            if (!sent)
            {
                onComplete?.Invoke(UploadNoAnswer);
            }
        }

        private void Send(Call call)
        {
            call.Timer.Change(ResponseTimeoutMs, Timeout.Infinite);
            Write(new { op = "rpc", addr = call.Address, func = call.Command, args = call.Args });
        }

        private void OnTimeout(Call call)
        {
            lock (_sync)
            {
                if (!_calls.TryGetValue(call.Address, out Queue<Call> queue) || queue.Peek() != call)
                {
                    return;
                }

                if (call.RetriesLeft-- > 0)
                {
                    Send(call);
                    return;
                }

                Finish(queue);
            }

            call.OnTimeout?.Invoke();
        }

        /// <summary>Takes the first call off the queue and sends the next one.</summary>
        private void Finish(Queue<Call> queue)
        {
            Call call = queue.Dequeue();
            call.Timer.Dispose();
            if (queue.Count > 0)
            {
                Send(queue.Peek());
            }
            else
            {
                _calls.Remove(call.Address);
            }
        }

        private Listener Listen(string command, Action<Message> onResponse, Action onEnd, int timeoutMs)
        {
            var listener = new Listener { Command = command, OnResponse = onResponse };
            listener.Timer = new Timer(_ =>
            {
                bool ended;
                lock (_sync)
                {
                    ended = _listeners.Remove(listener);
                    if (_broadcast == listener)
                    {
                        _broadcast = null;
                    }
                }

                listener.Timer.Dispose();
                if (ended)
                {
                    onEnd?.Invoke();
                }
            });
            _listeners.Add(listener);
            listener.Timer.Change(timeoutMs, Timeout.Infinite);
            Write(new { op = "mcast", func = command });
            return listener;
        }

        private bool Write(object request)
        {
            try
            {
                _process?.StandardInput.WriteLine(JsonSerializer.Serialize(request));
                _process?.StandardInput.Flush();
                return _process != null;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                return false;
            }
        }

        private void Read(Process process)
        {
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null)
            {
                try
                {
                    Handle(process, line);
                }
                catch (Exception e)
                {
                    _logger.LogError($"snapCom.py: {line}: {e}");
                }
            }

            bool lost, connected;
            lock (_sync)
            {
                // After Stop the script is no longer the current one, and its end is no news.
                lost = _process == process;
                connected = _connected;
                if (lost)
                {
                    _process = null;
                    _connected = false;
                }
            }

            if (lost && connected)
            {
                _logger.LogError("The SNAP Stick's serial link was lost.");
                SerialDisconnected?.Invoke(this, EventArgs.Empty);
            }
            else if (lost)
            {
                Error?.Invoke(this, new SnapErrorEventArgs(_error ?? "snapCom.py ended before the port was open."));
            }
        }

        private void Handle(Process process, string line)
        {
            using JsonDocument document = JsonDocument.Parse(line);
            JsonElement json = document.RootElement;
            lock (_sync)
            {
                if (_process != process)
                {
                    return;
                }
            }

            string Text(string name) => json.TryGetProperty(name, out JsonElement value) ? value.GetString() : null;
            var message = new Message { Address = Text("addr"), Data = Text("data") };
            switch (Text("event"))
            {
                case "open":
                    BridgeAddress = message.Address;
                    lock (_sync)
                    {
                        _connected = true;
                    }

                    SerialConnected?.Invoke(this, EventArgs.Empty);
                    break;
                case "error":
                    _error = Text("message");
                    _logger.LogError("SNAP Stick: " + _error);
                    break;
                case "reply":
                    Call call;
                    lock (_sync)
                    {
                        if (!_calls.TryGetValue(message.Address, out Queue<Call> queue) || queue.Peek().Command != Text("func"))
                        {
                            return;
                        }

                        call = queue.Peek();
                        Finish(queue);
                    }

                    call.OnResponse?.Invoke(message);
                    break;
                case "mcast":
                    List<Listener> listeners;
                    lock (_sync)
                    {
                        listeners = _listeners.Where(l => l.Command == Text("func")).ToList();
                    }

                    listeners.ForEach(l => l.OnResponse?.Invoke(message));
                    break;
                case "progress":
                case "result":
                    int id = json.GetProperty("id").GetInt32();
                    bool ended = json.TryGetProperty("code", out JsonElement code);
                    (Action<int> OnComplete, Action<float> OnProgress) upload;
                    lock (_sync)
                    {
                        if (!_uploads.TryGetValue(id, out upload))
                        {
                            return;
                        }

                        if (ended)
                        {
                            _uploads.Remove(id);
                        }
                    }

                    if (ended)
                    {
                        upload.OnComplete?.Invoke(code.GetInt32());
                    }
                    else
                    {
                        upload.OnProgress?.Invoke(json.GetProperty("value").GetSingle());
                    }

                    break;
            }
        }

        private Process Detach()
        {
            lock (_sync)
            {
                Process process = _process;
                _process = null;
                _connected = false;
                foreach (Call call in _calls.Values.SelectMany(q => q))
                {
                    call.Timer.Dispose();
                }

                _listeners.ForEach(l => l.Timer.Dispose());
                _calls.Clear();
                _listeners.Clear();
                _uploads.Clear();
                _broadcast = null;
                return process;
            }
        }

        private static void Close(Process process)
        {
            try
            {
                process?.StandardInput.Close();
            }
            catch (IOException)
            {
                // The script has already gone.
            }
        }

        private sealed class Call
        {
            public string Address;
            public string Command;
            public string Args;
            public Action<Message> OnResponse;
            public Action OnTimeout;
            public int RetriesLeft;
            public Timer Timer;
        }

        private sealed class Listener
        {
            public string Command;
            public Action<Message> OnResponse;
            public Timer Timer;
        }
    }
}
