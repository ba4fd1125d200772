/*
 * Builds MRISequency objects in memory and turns them into 64-bit command words with
 * createSequency. The tests then check the words, the counts per repetition, and round trips
 * through files and XML. Quiet clears the loop-0 autoEnd flags of each default channel, so only
 * the parts a test passes add words; Small and TwoLoops build on it with repetition times and
 * commands. createSequency throws on a second call until clearCommmandArray is called, and a
 * failed check leaves commandCount at 0 and Created false. addSequency appends other sequences,
 * creating them first when they are not yet created.
 */
using System;
using System.IO;
using System.Linq;
using MRIUnit;
using Xunit;

namespace Tests
{
    public class SequencyTests
    {
        /// <summary>
        /// This command word is passed in each loop's SequencyCommands. In the built arrays it
        /// comes right after the 0xFF30 word of each repetition.
        /// </summary>
        private const ulong Start = 0xFF50_FFFF_FFFF_FFFF;

        /// <summary>Turns off the end elements that the default parts would emit in loop 0.</summary>
        private static MRISequency Quiet()
        {
            MRISequency seq = new MRISequency();
            Sequency s = seq.mySequency;
            s.myHFPulsesCh0.autoEnd[0] = s.myHFPulsesCh1.autoEnd[0] = s.myDigitalIO.autoEnd[0] = false;
            s.myHFAcquisition.autoEnd[0] = false;
            s.myGradient0.autoEnd[0] = s.myGradient1.autoEnd[0] = s.myGradient2.autoEnd[0] = s.myGradient3.autoEnd[0] = false;
            return seq;
        }

        /// <summary>One loop: a repetition time and a start command.</summary>
        private static MRISequency Small()
        {
            MRISequency seq = Quiet();
            SequencyCommands commands = new SequencyCommands(1, 1);
            commands.Elements[0] = 1;
            commands.Commands[0, 0] = Start;
            seq.passCommands(commands);
            seq.passRepetitionTimeData(new[] { 1e-3 });
            return seq;
        }

        /// <summary>Two loops: a pulse, then its end element; a one-loop gradient; a gradient with autoEnd only.</summary>
        public static MRISequency TwoLoops()
        {
            MRISequency seq = Quiet();
            seq.mySequency.myGradient1.autoEnd[0] = true;
            HFPulses pulses = new HFPulses(2, 1);
            pulses.Elements[0] = 1;
            // autoEnd is off for loop 0, so the pulse's end element is emitted in loop 1.
            pulses.autoEnd[0] = false;
            pulses.StartTime[0, 0] = 1e-6;
            pulses.StopTime[0, 0] = 2e-6;
            pulses.Power[0, 0] = 50;
            pulses.Frequency[0, 0] = pulses.Frequency[1, 0] = 10e6;
            seq.passHFPulses(pulses);
            // One loop with two elements; only the second element has a nonzero time and
            // amplitude.
            Gradient grad = new Gradient(1, 2);
            grad.Elements[0] = 2;
            grad.autoEnd[0] = false;
            grad.Times[0, 1] = 10e-6;
            grad.Amplitudes[0, 1] = 1000;
            seq.passGradients(grad);
            // The pulses and the repetition times both span two loops, which gives MaxLoops 2.
            seq.passRepetitionTimeData(new[] { 1e-3, 2e-3 });
            SequencyCommands commands = new SequencyCommands(2, 1);
            commands.Elements[0] = commands.Elements[1] = 1;
            commands.Commands[0, 0] = commands.Commands[1, 0] = Start;
            seq.passCommands(commands);
            return seq;
        }

        /// <summary>
        /// These are the expected words for TwoLoops, compared verbatim. The trailing notes mark
        /// which entries belong to which element.
        /// </summary>
        private static readonly ulong[] TwoLoopCommands =
        {
            0x3000_0000_0000_007D, 0x3200_0000_0000_00FA, 0x3400_0000_147A_E148, 0x3600_0000_0000_0000, 0x3800_0000_0000_8000,
            0xF109_0000_0000_3A98,                                                      // 120 us blank after
            0x7000_0000_0000_0000, 0x7001_0000_0000_03E8, 0x7400_0000_0000_0000, 0x7401_0000_0000_04E2,
            0x7800_0000_0064_0000, 0x7801_0000_0000_0000,
            0xA000_0000_0000_0000, 0xA001_0000_0000_0000, 0xA002_0000_0000_0000,         // end element of gradient 1
            0xA400_0000_0000_0000, 0xA401_0007_FFFF_FF8A, 0xA402_0007_FFFF_FFFF,
            0xA800_0000_0000_0000, 0xA801_0000_0000_0000, 0xA802_0000_0000_0000,
            0xFF30_0000_0001_E83E, Start,
            0x3000_0007_FFFF_FF05, 0x3200_0007_FFFF_FF82, 0x3800_0000_0000_0000,         // end pulse of loop 1
            0xFF30_0000_0003_D086, Start,
        };

        [Fact]
        public void CreateAMultiLoopSequence()
        {
            MRISequency seq = TwoLoops();
            Assert.Equal(2, seq.MaxLoops);
            seq.createSequency();
            Assert.True(seq.Created);
            Assert.Equal(TwoLoopCommands, seq.getCommandArrayU64());
            // Loop 0 has 23 words, up to and including the first Start, and loop 1 has 5, for 28
            // in all.
            Assert.Equal(new[] { 23, 5 }, seq.CommandsPerTrep);
            Assert.Equal(new[] { 23, 5 }, seq.CommandsPerTrepU64);
            Assert.Equal(28, seq.commandCount);
            // getCommandArray splits each 64-bit word into four 16-bit words, high word first.
            // Skipping 26*4 therefore leaves only the last two words, 0xFF30_0000_0003_D086 and
            // Start.
            Assert.Equal(new ushort[] { 0xFF30, 0, 3, 0xD086, 0xFF50, 0xFFFF, 0xFFFF, 0xFFFF }, seq.getCommandArray().Skip(26 * 4));

            // A second build throws until clearCommmandArray empties the array, and rebuilding
            // then gives the same words.
            Assert.Equal("Sequency allready created.", Assert.Throws<ArgumentException>(() => seq.createSequency()).Message);
            seq.clearCommmandArray();
            seq.createSequency();
            Assert.Equal(TwoLoopCommands, seq.getCommandArrayU64());

            MRISequency preamp = Small();
            HFAcquisition acquisition = new HFAcquisition(1, 1);
            acquisition.Elements[0] = 1;
            acquisition.autoEnd[0] = false;
            // A preamplifier value of 0.5 must yield the word 0xFF40_0000_0010_3333 somewhere in
            // the array.
            acquisition.Preamplifier[0] = 0.5;
            preamp.passHFAcquisitions(acquisition);
            preamp.createSequency();
            Assert.Contains(0xFF40_0000_0010_3333ul, preamp.getCommandArrayU64());
        }

        [Fact]
        public void PassAndCheckErrors()
        {
            MRISequency seq = Quiet();
            // Channel 2 and GradModule 4 are rejected at pass time, with these messages.
            Assert.Equal("Invalid pulses.Channel=2", Assert.Throws<ArgumentException>(() => seq.passHFPulses(new HFPulses { Channel = 2 })).Message);
            Assert.Equal("grad.GradModule > 3", Assert.Throws<ArgumentException>(() => seq.passGradients(new Gradient { GradModule = 4 })).Message);
            seq.passDigitalIO(new DigitalIO(3, 1));
            seq.passCommandLoadTime(new[] { 1e-3 });
            seq.passHFAcquisitions(new HFAcquisition(2, 1));
            // MaxLoops follows the longest part passed: DigitalIO with 3 loops, ahead of the load
            // times with 1 and the acquisition with 2.
            Assert.Equal(3, seq.MaxLoops);

            // Amplitudes shaped unlike Times make the check in createSequency fail. The message
            // starts with the mismatch and then dumps the sequence.
            seq.mySequency.myGradient2.Amplitudes = new double[1, 3];
            string message = Assert.Throws<ArgumentException>(() => seq.createSequency()).Message;
            Assert.StartsWith("mySequency.myGradient2.Times.Length != mySequency.myGradient2.Amplitudes\n\n--INFO Pulse0", message);
            Assert.Equal(0, seq.commandCount);
            Assert.False(seq.Created);
        }

        [Fact]
        public void AppendSequences()
        {
            MRISequency a = Small();
            MRISequency b = new MRISequency();
            // addSequency creates the source sequence if it is not yet created, then appends its
            // words.
            b.addSequency(ref a);
            Assert.True(a.Created);
            // The count 2 appends a twice, giving three copies of its two words. addCommand then
            // adds one word as a repetition of its own, which gives the counts 2, 2, 2, 1.
            b.addSequency(ref a, 2);
            b.addCommand(0x0001_0000_0000_0001);
            Assert.Equal(new ulong[] { 0xFF30_0000_0001_E83E, Start, 0xFF30_0000_0001_E83E, Start, 0xFF30_0000_0001_E83E, Start, 0x0001_0000_0000_0001 },
                         b.getCommandArrayU64());
            Assert.Equal(new[] { 2, 2, 2, 1 }, b.CommandsPerTrep);

            // With ReduceCommands_Averaging set, only the first copy keeps its 0xFF30 word, and
            // the later copies add only Start.
            MRISequency reduced = new MRISequency { ReduceCommands_Averaging = true };
            reduced.addSequency(ref a, 2);
            reduced.addSequency(ref a);
            Assert.Equal(new ulong[] { 0xFF30_0000_0001_E83E, Start, Start, Start }, reduced.getCommandArrayU64());

            MRISequency old = new MRISequency();
            MRISequency fresh = Small();
            // addSequency_old also creates its source. Its start index is 1, the position of Start
            // after the 0xFF30 word.
            old.addSequency_old(ref fresh);
            Assert.True(fresh.Created);
            Assert.Equal(new[] { 1 }, old.cUnit.commandArrayU64_startPPGIndex);
            Assert.Equal(fresh.CommandArrayU64_GetAll().Length, old.commandCount);
        }

        [Fact]
        public void InspectAndEditCommands()
        {
            MRISequency seq = TwoLoops();
            seq.createSequency();
            // FindIndex matches the top 16 bits and takes an occurrence number: 0 and 1 count from
            // the front, -1 and -2 from the back. So 0x3000 at indexes 0 and 23 gives 0 for -2. An
            // occurrence past the matches, or a prefix with no match, gives -1.
            Assert.Equal(21, seq.CommandArrayU64_FindIndex(0xFF30, 0));
            Assert.Equal(26, seq.CommandArrayU64_FindIndex(0xFF30, 1));
            Assert.Equal(-1, seq.CommandArrayU64_FindIndex(0xFF30, 2));
            Assert.Equal(26, seq.CommandArrayU64_FindIndex(0xFF30, -1));
            Assert.Equal(21, seq.CommandArrayU64_FindIndex(0xFF30, -2));
            Assert.Equal(0, seq.CommandArrayU64_FindIndex(0x3000, -2));
            Assert.Equal(-1, seq.CommandArrayU64_FindIndex(0xFF30, 29));
            Assert.Equal(-1, seq.CommandArrayU64_FindIndex(0x1234, 0));

            // Index 28 is one past the 28 words: GetIndex returns 0 there, and SetIndex there
            // leaves the array unchanged.
            Assert.Equal(Start, seq.CommandArrayU64_GetIndex(27));
            Assert.Equal(0ul, seq.CommandArrayU64_GetIndex(28));
            seq.CommandArrayU64_SetIndex(27, 0xFF50_FFFF_FFFF_FFFE);
            seq.CommandArrayU64_SetIndex(28, 5);
            Assert.Equal(0xFF50_FFFF_FFFF_FFFEul, seq.CommandArrayU64_GetAll()[27]);
            Assert.Equal(0ul, seq.CommandArrayU64_GetAll()[28]);

            string file = Path.GetTempFileName();
            try
            {
                // The temp file is deleted first, so the test can see that both writers skip the
                // file while DebugEnableU64 is off.
                File.Delete(file);
                seq.writeToFile64(file, true);
                seq.writeToFileU16(file, true);
                Assert.False(File.Exists(file));
                seq.DebugEnableU64 = true;
                seq.writeToFile64(file, true);
                // writeToFile64 writes one line per word, 28 here. writeToFileU16 writes each
                // word's four 16-bit parts in hex, so the edited last word appears as ff50 ffff
                // ffff fffe.
                Assert.Equal(28, File.ReadAllLines(file).Length);
                seq.writeToFileU16(file, true);
                Assert.Equal("ff50 ffff ffff fffe", File.ReadAllLines(file).Last());
                MRISequency.exctractArrayToFile(seq.getCommandArray(), file);
                Assert.EndsWith("SetStartPulseProgramTrigger", File.ReadAllLines(file)[^2]);
            }
            finally
            {
                File.Delete(file);
            }
        }
    
        [Fact]
        public void SaveAndLoadASequence()
        {
            MRISequency saved = TwoLoops();
            DigitalIO io = new DigitalIO(2, 1);
            io.Elements[1] = 1;
            io.EventTime[1, 0] = 3e-6;
            io.IOValues[1, 0] = 6;
            saved.passDigitalIO(io);
            HFAcquisition acq = new HFAcquisition(1, 1);
            acq.Elements[0] = 1;
            acq.StartTime[0, 0] = 0.1234567891;
            acq.StopTime[0, 0] = 0.2;
            acq.Phase2[0, 0] = -33.3;
            acq.DecimationRate[0, 0] = 125;
            saved.passHFAcquisitions(acq);
            string file = Path.GetTempFileName();
            try
            {
                // Both sequences are created and compared word for word, so the XML must restore
                // every part passed, including the DigitalIO and the acquisition.
                saved.XMLSaveMySequency(file);
                MRISequency loaded = new MRISequency();
                loaded.XMLLoadMySequency(file);
                saved.createSequency();
                loaded.createSequency();
                Assert.Equal(saved.getCommandArray(), loaded.getCommandArray());
                // Times are written with at least ten decimals, so 0.1234567891 appears unchanged.
                Assert.Contains("0.1234567891", File.ReadAllText(file));

                File.WriteAllText(file, "<Sequency>");
                // A truncated document makes XMLLoadMySequency throw XmlException.
                Assert.Throws<System.Xml.XmlException>(() => loaded.XMLLoadMySequency(file));
            }
            finally
            {
                File.Delete(file);
            }
            // Once the file has been deleted in finally, loading it throws FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => new MRISequency().XMLLoadMySequency(file));
        }
    }
}
