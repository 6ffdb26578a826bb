/*
 * A test harness that serves PythonCommunicator as both its filesystem and its silent logger. It
 * points the communicator at snapCom.py run by python3 and at a fresh copy of the simulated
 * network file in a temp folder for each instance. Connect and Call turn the communicator's
 * callbacks into tasks, and Wait caps every wait at 20 seconds. Dispose stops the communicator
 * before deleting the folder.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Fenrevel.SignaLink;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fenrevel.Wss.Tests;

/// <summary>
/// The real PythonCommunicator on the real snapCom.py under python3, with the snapconnect
/// stand-in simulating the stick and a fresh copy of its network file.
/// </summary>
internal sealed class SnapNetwork : IApplicationFilesystem, ILogger, IDisposable
{
    /// <summary>
    /// Node addresses from the simulated network file; OtherChannel is the one node off the stick's
    /// channel.
    /// </summary>
    public const string Bridge = "5E.10.01";
    public const string Receiver = "5E.20.01";
    public const string Repeater = "5E.30.01";
    public const string Transmitter = "5E.40.01";
    public const string SpareRepeater = "5E.30.02";
    public const string OtherChannel = "5E.40.02";

    private readonly string _folder = Directory.CreateTempSubdirectory("wss").FullName;

    public SnapNetwork(string port = "COM3")
    {
        File.Copy(Path.Combine(AppContext.BaseDirectory, "snapconnect", "network.json"), NetworkFile);
        // These environment variables are process-wide; with parallel runs disabled, each instance
        // points SNAPCONNECT_NETWORK at its own copy before the script starts.
        Environment.SetEnvironmentVariable("PYTHONPATH", AppContext.BaseDirectory);
        Environment.SetEnvironmentVariable("SNAPCONNECT_NETWORK", NetworkFile);
        Communicator = new PythonCommunicator(this, this) { Port = port };
    }

    public PythonCommunicator Communicator { get; }

    public string NetworkFile => Path.Combine(_folder, "network.json");

    public string SnapPythonScriptPath => Path.Combine(AppContext.BaseDirectory, "snapCom.py");

    public string PythonExecutablePath => "python3";

    public string LogFilePath => Path.Combine(_folder, "log.txt");

    /// <summary>
    /// Licence files are looked up in the temp folder itself.
    /// </summary>
    public string LicenseFilePath => _folder;

    /// <summary>Starts the communicator and waits for the stick's serial link.</summary>
    public SnapNetwork Connect()
    {
        var connected = new TaskCompletionSource();
        Communicator.SerialConnected += (_, _) => connected.TrySetResult();
        Communicator.Start();
        Wait(connected.Task);
        return this;
    }

    /// <summary>One call through the communicator; its answer's data, or "timeout".</summary>
    public string Call(string address, string command, string args = null, int retry = 0)
    {
        var answer = new TaskCompletionSource<string>();
        // TrySetResult keeps whichever comes first, the answer or the timeout.
        Communicator.ExecuteCommandWithResponse(address, command, m => answer.TrySetResult(m.Data), () => answer.TrySetResult("timeout"), args, retry);
        return Wait(answer.Task);
    }

    public static T Wait<T>(Task<T> task)
    {
        Wait((Task)task);
        return task.Result;
    }

    public static void Wait(Task task)
    {
        // A task that is not done in 20 s fails the test instead of hanging it.
        Assert.True(task.Wait(TimeSpan.FromSeconds(20)), "no answer in time");
    }

    public void LogInfo(string message)
    {
    }

    public void LogError(string message)
    {
    }

    public void Dispose()
    {
        // The script is stopped first, then its folder and files are deleted.
        Communicator.CleanStop();
        Directory.Delete(_folder, true);
    }
}
