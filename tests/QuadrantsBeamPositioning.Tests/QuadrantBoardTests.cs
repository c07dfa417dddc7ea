/*
 * Tests the quadrant detector board path. EthBoardViaTopas4 sends text commands through a function
 * it is given, and UniversalCanProvider turns register reads and writes into CAN frames over it.
 * QuadrantBoard and QuadrantPositionProvider read beam positions on top of that. The first two
 * tests feed set replies to the function and check the frames sent. The third starts a server
 * process from StandInServer, whose quadrant board is steered by its demo motors, and closes the
 * loop with a BeamController. ServerMotor adapts one of those motors through the motors service.
 * StandInServer copies the binaries, writes the settings, starts the process on free ports and
 * reaches its services over HTTP JSON.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using BeamPositioning.Models;
using CanProviders;
using CanProviders.Topas4;
using Mint.Configuration;
using Mint.Services;
using Newtonsoft.Json;
using QuadrantsBeamPositioning.Detectors.Quadrants;
using QuadrantsBeamPositioning.Positioning;
using RestSharp;
using Utils;
using Xunit;

public class QuadrantBoardTests
{
    [Fact]
    public void CanPath_ARegisterReadIsOneCanFrameThroughTheMotorBoardCommand()
    {
        var sent = new List<Tuple<int, string>>();
        // Each command dequeues the next reply, so the three register reads get these replies in
        // this order.
        var replies = new Queue<string>(new[] { "0 180 43 01 02 00 00 00 20 41", "0 180 43 01 02 01 00 00 A0 C0", "0 180 43 01 02 02 00 00 00 40" });
        var board = new EthBoardViaTopas4(3, (index, command) => { sent.Add(Tuple.Create(index, command)); return replies.Dequeue(); });
        var quadrants = new QuadrantBoard(QuadrantBoard.FirstQuadrantBoardBaseID, new UniversalCanProvider(board));

        var position = quadrants.TryReadVoltages(0, QuadrantBoard.VoltagesKind.Last);

        // One frame per register, all sent through board index 3, the index given to the
        // constructor.
        Assert.Equal(new[] { "CAN_SEND 180 40 01 02 00 00 00 00 00", "CAN_SEND 180 40 01 02 01 00 00 00 00", "CAN_SEND 180 40 01 02 02 00 00 00 00" },
            sent.Select(d => d.Item2));
        Assert.All(sent, d => Assert.Equal(3, d.Item1));
        Assert.Equal(10, position.X);
        Assert.Equal(-5, position.Y);
        Assert.Equal(2, position.Intensity);
        // Replies arrived, so the board counts as connected.
        Assert.True(board.IsConnected);
    }

    [Fact]
    public void CanPath_WritesWaitForTheAnswer_RefusalsAndSilenceFailAfterTheRetries()
    {
        var sent = new List<string>();
        string reply = "0 188 60 03 02 00 00 00 00 00";
        var board = new EthBoardViaTopas4(3, (index, command) => { sent.Add(command); return reply; });
        // Both retry counts are 2, so a refused request is sent more than once.
        var can = new UniversalCanProvider(board) { GetRegisterRetries = 2, SetRegisterRetries = 2 };

        Assert.True(can.SetRegisterAndWaitForResponseAsFloat(QuadrantBoard.SecondQuadrantBoardBaseID, 0x203, null, 2.5f));
        Assert.Equal("CAN_SEND 188 23 03 02 00 00 00 20 40", sent.Single());

        reply = "0 188 80 03 02 00 11 00 09 06";
        // The refused read is retried, which takes the count from the one write to four commands.
        Assert.False(can.GetRegisterAsInt(QuadrantBoard.SecondQuadrantBoardBaseID, 0x203, null).Item1);
        Assert.Equal(4, sent.Count);

        // A reply that is not a frame fails the write but leaves the board connected.
        reply = "15";
        Assert.False(can.SetRegisterAndWaitForResponseAsInteger(QuadrantBoard.SecondQuadrantBoardBaseID, 0x101, null, 1));
        Assert.True(board.IsConnected);

        // With no reply at all, GetBeamPosition gives null and the board is marked disconnected.
        reply = null;
        Assert.Null(new QuadrantPositionProvider(new QuadrantBoard(QuadrantBoard.SecondQuadrantBoardBaseID, can), 1).GetBeamPosition());
        Assert.False(board.IsConnected);
        // Detector index 2 is refused when the provider is constructed.
        Assert.Throws<ArgumentOutOfRangeException>(() => new QuadrantPositionProvider(new QuadrantBoard(0x180, can), 2));
    }

    [Fact]
    public void StandInQuadrantBoard_TheLoopMovesTheMirrorsUntilTheBeamIsInTheInnerTarget()
    {
        using (var server = StandInServer.Start())
        {
            // Motors 1 and 2 steer detector 0. Placing them at 13 and 7, off the centre of 10,
            // moves the beam off the middle.
            var motors = new[] { 1, 2 }.Select(d => new ServerMotor(server, d)).ToArray();
            motors[0].TrySetPosition(13);
            motors[1].TrySetPosition(7);
            Wait.Until(() => !motors[0].IsMotorMoving() && !motors[1].IsMotorMoving(), 10, "the mirrors");
            // An open shutter gives the beam power, which the controller waits for below.
            server.Channel<IShutterInterlockService>(MintServicesPaths.ShutterInterlock).SetOpenCloseShutter(true);

            var board = new EthBoardViaTopas4(3, server.SendCommand);
            Assert.True(board.Connect(3));
            var can = new UniversalCanProvider(board) { GetRegisterRetries = 2, SetRegisterRetries = 2 };
            var quadrants = new QuadrantBoard(QuadrantBoard.FirstQuadrantBoardBaseID, can);
            var provider = new QuadrantPositionProvider(quadrants, 0);
            Assert.True(provider.CheckConnection());

            // Under the external trigger the delay can be set and read back, and the external
            // trigger frequency reads 0. The internal trigger is then restored for the readings.
            provider.UseInternalTrigger = false;
            Assert.False(provider.UseInternalTrigger);
            provider.ExternalTriggerDelay = 42;
            Assert.Equal(42, provider.ExternalTriggerDelay);
            Assert.Equal(0, quadrants.GetExternalTriggerFrequency());
            provider.UseInternalTrigger = true;

            var first = provider.GetBeamPosition();
            // With the motors at 13 and 7, X reads positive and Y negative, both beyond 0.15.
            Assert.True(first.X > 0.15 && first.Y < -0.15, first.X + " " + first.Y);
            Assert.InRange(first.Intensity, 0.5, 1.1);
            // Once sampling has started, the sampled voltages can be read as well.
            quadrants.StartSamplingVoltages();
            Assert.True(quadrants.TryReadVoltages(0, QuadrantBoard.VoltagesKind.Sampled).X > 0);

            var injection = new Injection();
            using (var controller = new BeamController(1, injection, provider, motors[0], motors[1], Wait.Logger))
            {
                // Near the centre the detector reads 0.08 a motor unit: 6 units a reading halves the
                // deviation.
                var pid = StabilizationTests.Pid(6);
                pid.WeakenProprtionalForSmallDeviations = false;
                controller.ApplySettings(new BeamSettings { XAxisInvert = false, YAxisInvert = false, XAxisPID = pid, YAxisPID = StabilizationTests.Pid(6), AveragerSamples = 1 });
                // The Y axis PID was passed without this change, so it is turned off on the
                // controller's Y positioner after ApplySettings.
                controller.YAxisPositioner.PID.Settings.WeakenProprtionalForSmallDeviations = false;
                Wait.Until(() => controller.HasEnoughPower, 10, "a powered beam");

                // Enables feedback and asks for short-term mode. The wait ends when the controller
                // clears that mode, after which the beam must be in the inner target.
                controller.TriggerFeedbackState(true);
                controller.IsInShortTermstabilizationMode = true;
                Wait.Until(() => !controller.IsInShortTermstabilizationMode, 40, "the inner target");
                Assert.True(controller.IsBeamInInnerTarget);
                // Both motors must end within 0.3 units of the centre at 10.
                Assert.InRange(motors[0].GetActualPosition(), 9.7, 10.3);
                Assert.InRange(motors[1].GetActualPosition(), 9.7, 10.3);

                // Closing the shutter takes the power away, yet feedback stays enabled.
                server.Channel<IShutterInterlockService>(MintServicesPaths.ShutterInterlock).SetOpenCloseShutter(false);
                Wait.Until(() => !controller.HasEnoughPower, 10, "the closed shutter");
                Assert.True(controller.IsFeedbackEnabled);
            }
        }
    }
}

/// <summary>
/// One mirror motor of the stand-in server, through its motors service.
/// </summary>
class ServerMotor : IMotorProvider
{
    /// <summary>
    /// Gets a notice for each TrySetPosition with the previous and the new target, and for nothing
    /// else.
    /// </summary>
    readonly Subject<MotorMovedData> moved = new Subject<MotorMovedData>();
    readonly IMotorsService motors;

    public ServerMotor(StandInServer server, int index)
    {
        motors = server.Channel<IMotorsService>(MintServicesPaths.Motors);
        Index = index;
    }

    public int Index { get; }
    public bool IsMotorAvailable => true;
    public IObservable<MotorMovedData> MotorMovedObservable => moved.AsObservable();

    /// <summary>
    /// Every read fetches all motors from the service and picks this index. Single throws if the
    /// index is missing.
    /// </summary>
    MotorData Data => motors.GetAllProperties().Motors.Single(d => d.Index == Index);

    public double GetActualPosition() => Data.ActualPositionInUnits;
    public double GetTargetPosition() => Data.TargetPositionInUnits;

    /// <summary>
    /// Always returns true. The request is sent and the move notice follows without waiting for the
    /// motor to move.
    /// </summary>
    public bool TrySetPosition(double position)
    {
        var previous = GetTargetPosition();
        motors.SetTargetPositionInUnits(Index, position);
        moved.OnNext(new MotorMovedData { PreviousTargetPosition = previous, TargetPosition = position });
        return true;
    }

    public bool IsMotorMoving() => motors.GetMotorIsMoving(Index);
    public bool IsPositionInSafeRange(double position) => IsPositionInRange(position);
    /// <summary>
    /// 0 to 20 units, the range of the server's demo motors (2000 steps at a factor of 100).
    /// </summary>
    public bool IsPositionInRange(double position) => position >= 0 && position <= 20;
    public double GetMaxMotorPosition() => 20;
    public double GetMinMotorPosition() => 0;
}

/// <summary>
/// The device-server stand-in run from a folder of its own: four demo mirror motors of 0 to 20
/// units and a quadrant board on motor board 3, whose detector 0 the motors 1 and 2 steer and
/// detector 1 the motors 3 and 4, each centred at 10 units.
/// </summary>
sealed class StandInServer : IDisposable
{
    Process process;

    /// <summary>
    /// Q followed by six hex digits of a GUID. Together with the random temp folder, this keeps
    /// each server apart.
    /// </summary>
    public string SerialNumber { get; } = "Q" + Guid.NewGuid().ToString("N").Substring(0, 6);
    public string Folder { get; }
    public int Port { get; }

    StandInServer()
    {
        Folder = Path.Combine(Path.GetTempPath(), "QuadrantsTests-" + Guid.NewGuid().ToString("N").Substring(0, 8), SerialNumber);
        // FreePort picks the TCP port the server is started with.
        Port = FreePort(SocketType.Stream, ProtocolType.Tcp);
    }

    public static StandInServer Start()
    {
        var server = new StandInServer();
        var settings = Path.Combine(server.Folder, "Configuration", "Settings");
        Directory.CreateDirectory(settings);
        // Copies every DLL, and every file whose name starts with Topas4Server.exe, from the test
        // output folder.
        foreach (var file in Directory.EnumerateFiles(AppDomain.CurrentDomain.BaseDirectory).Where(d => d.EndsWith(".dll") || Path.GetFileName(d).StartsWith("Topas4Server.exe")))
            File.Copy(file, Path.Combine(server.Folder, Path.GetFileName(file)));

        var hardware = new HardwareConfiguration();
        hardware.MotorBoards.Add(new MotorBoardConfiguration { Index = 3, Address = server.SerialNumber });
        foreach (var index in new[] { 1, 2, 3, 4 })
        {
            hardware.Motors.Add(new MotorConfiguration
            {
                Index = index, Title = "Mirror " + index, HardwareType = MotorsHardwareType.Demo, Factor = 100,
                MaximalPosition = 2000, MaximalVelocity = 20000, MinimalVelocity = 1000, Acceleration = 20000
            });
        }
        Write(settings, ConfigurationFileNames.General, new GeneralConfiguration { SerialNumber = server.SerialNumber, DeviceModel = "Orpheus-F" });
        Write(settings, ConfigurationFileNames.Motors, hardware);
        Write(settings, "AccessControl.json", new { AllowAll = true });
        // Board index 3 matches the motor board above. Motors 1 to 4 are listed with a centre of
        // 10 units each.
        Write(settings, "QuadrantBoard.json", new { BoardIndex = 3, MirrorMotors = new[] { 1, 2, 3, 4 }, CentresInUnits = new[] { 10.0, 10, 10, 10 } });

        var exe = Path.Combine(server.Folder, "Topas4Server.exe");
        // On Mono the executable is run through mono, with its path as the first argument.
        var onMono = Type.GetType("Mono.Runtime") != null;
        var start = new ProcessStartInfo(onMono ? "mono" : exe, (onMono ? "\"" + exe + "\" " : "") + "--port " + server.Port)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = server.Folder,
        };
        // A separate free UDP port for discovery, so each server uses its own.
        start.EnvironmentVariables["MINT_DISCOVERY_PORT"] = FreePort(SocketType.Dgram, ProtocolType.Udp).ToString();
        server.process = Process.Start(start);
        // The first line of output must contain listening within 60 s. Otherwise the server is
        // disposed and a TimeoutException is thrown.
        var listening = Task.Run(() => server.process.StandardOutput.ReadLine());
        if (!listening.Wait(TimeSpan.FromSeconds(60)) || listening.Result == null || !listening.Result.Contains("listening"))
        {
            server.Dispose();
            throw new TimeoutException("The stand-in server did not start.");
        }
        return server;
    }

    static void Write(string folder, string fileName, object settings)
    {
        File.WriteAllText(Path.Combine(folder, fileName), JsonConvert.SerializeObject(settings, Formatting.Indented));
    }

    /// <summary>
    /// Binding to port 0 lets the system choose an unused port, which is read back and released
    /// when the socket is disposed.
    /// </summary>
    static int FreePort(SocketType socketType, ProtocolType protocol)
    {
        using (var socket = new Socket(AddressFamily.InterNetwork, socketType, protocol))
        {
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)socket.LocalEndPoint).Port;
        }
    }

    string Address(string service) => MintServicesPaths.ServiceAddress("127.0.0.1", Port, SerialNumber, service);

    public T Channel<T>(string service) where T : class
    {
        // Each call creates a new binding with a 10 s timeout.
        return RestClientUtils.CreateHttpJsonBinding<T>(TimeSpan.FromSeconds(10), new Uri(Address(service)));
    }

    /// <summary>
    /// The motor-board pass-through as the stabilizer sends it: a JSON POST, the board's reply or
    /// null.
    /// </summary>
    public string SendCommand(int boardIndex, string command)
    {
        // Two-second timeout. The URL is the general-information service address followed by
        // MotorBoardPassTrough.
        var client = new JsonRestClientHelperV2(() => Address(MintServicesPaths.GeneralInformation) + "/MotorBoardPassTrough") { Timeout = 2000 };
        var request = new RestRequest(Method.POST);
        request.AddParameter("application/json", JsonConvert.SerializeObject(new PassTroughCommand { BoardIndex = boardIndex, Command = command }), ParameterType.RequestBody);
        var response = client.Execute<PassTroughCommandReponse>(request);
        // Null when the request fails, which the second test shows the board treating as no reply.
        return response.RequestOK ? response.Value?.Response : null;
    }

    /// <summary>
    /// Closing standard input comes first, and the process is killed if it has not exited within 5
    /// s. Then the random parent folder is deleted, and IO and access errors from the delete are
    /// ignored.
    /// </summary>
    public void Dispose()
    {
        if (process != null && !process.HasExited)
        {
            process.StandardInput.Close();
            if (!process.WaitForExit(5000))
                process.Kill();
        }
        try
        {
            Directory.Delete(Path.GetDirectoryName(Folder), true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
