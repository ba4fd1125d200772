// The calling program's part, on the stand-in console of stubs/LibUsbDotNet: open a session, load
// the FPGA, run a short sequence, read the acquired matrix and the console's status.
using System;
using System.IO;
using System.Threading;
using Communication;
using LibUsbDotNet;

const string serial = "PROMR-20221129";
StandInDevice console = StandInDevice.Plug(0x16c0, 0x0551, serial);

MTalker talker = new MTalker(serial);
string bitstream = Path.Combine(Path.GetTempPath(), "example.bit");
File.WriteAllBytes(bitstream, new byte[] { 0x01, 0x02, 0x04, 0x08 });
Console.WriteLine("FPGA configured: " + (talker.myDevice.Configure(bitstream) && talker.myDevice.FPGAGetDone()));
File.Delete(bitstream);

// One acquisition window of 1 ms in one loop, 4 samples.
MRIUnit.HFAcquisition acq = new MRIUnit.HFAcquisition(1, 1);
acq.Elements[0] = 1;
acq.StartTime[0, 0] = 1e-3;
acq.StopTime[0, 0] = 2e-3;
talker.mySequency.passHFAcquisitions(acq);
talker.mySequency.passRepetitionTimeData(new double[] { 0.01 });
talker.mySequency.createSequency();
talker.myRX.createDoubleMatrixMatlab(1, 4);
talker.myRX.DecimationRate = new double[] { 0 };

// The console's answer: data mode 0 records, row 0, columns 0..3, real value 100*(c+1), imaginary -(c+1).
ushort[] records = new ushort[4 * 8];
for (int c = 0; c < 4; c++)
{
    new ushort[] { 0, (ushort)c, 0, 0, (ushort)(100 * (c + 1)), 0xFFFF, 0xFFFF, (ushort)-(c + 1) }.CopyTo(records, c * 8);
}
console.GiveEp6(Bytes(records));

ManualResetEventSlim received = new ManualResetEventSlim();
talker.myRX.DataReceived += (s, e) => received.Set();
talker.StartReceiverAndSend();
Console.WriteLine("Data received: " + received.Wait(5000));
for (int c = 0; c < 4; c++)
{
    Console.WriteLine("sample " + c + ": " + talker.myRX.matrix_real[0, c] + " " + talker.myRX.matrix_imag[0, c]);
}

// A 109-word status reply: raw temperature 600, version 20221129.
ushort[] status = new ushort[109];
status[15] = 600;
status[71] = 20221129 >> 16;
status[72] = 20221129 & 0xFFFF;
console.GiveEp8(Bytes(status));
DEVStatus devStatus = talker.myMon.DeviceStatus();
Console.WriteLine("temperature: " + devStatus.SYSMON_TEMPERATURE.ToString("F2") + " C, version: " + devStatus.VERSION);

talker.DestructorPowersOff = false;
talker.Dispose();
console.Unplug();

// The console sends 16-bit words low byte first.
static byte[] Bytes(ushort[] words)
{
    byte[] bytes = new byte[words.Length * 2];
    for (int i = 0; i < words.Length; i++)
    {
        bytes[2 * i] = (byte)words[i];
        bytes[2 * i + 1] = (byte)(words[i] >> 8);
    }
    return bytes;
}
