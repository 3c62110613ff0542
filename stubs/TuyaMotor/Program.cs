// Runs the motor stand-in until it is stopped:
// dotnet run --project stubs/TuyaMotor -- ADDRESS DEVICEID LOCALKEY CLOSED LIMITS
using System;
using System.Threading;
using TuyaMotorStandIn;

if (args.Length != 5)
{
    Console.WriteLine("usage: TuyaMotor ADDRESS DEVICEID LOCALKEY CLOSED LIMITS");
    return 1;
}
new TuyaMotor(args[0], args[1], args[2], int.Parse(args[3]), bool.Parse(args[4])).Start();
Console.WriteLine("Motor " + args[1] + " listening on " + args[0] + ":6668");
Thread.Sleep(Timeout.Infinite);
return 0;
