/*
 * Builds a timed command program from per-loop tables that describe two pulse channels, digital
 * IO, acquisition windows, four gradient modules, load and repetition times and raw commands. The
 * pass methods store these tables in mySequency and raise MaxLoops. createSequency then walks the
 * loops once and turns each table's row into a block for the Pulsprogramm in cUnit, which holds
 * the resulting 64-bit commands. Built programs can be appended to one another, read, searched by
 * command code or dumped to files, and the tables can be saved to and loaded from XML by
 * reflection. A rebuild needs clearCommmandArray first, because createSequency runs only once per
 * clear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace MRIUnit
{ 
    /// <summary>
    /// Keeps the input tables (mySequency) apart from the generated commands (cUnit). The only link
    /// between them is createSequency, which reads the one and writes the other.
    /// </summary>
    public class MRISequency
    {
        /// <summary>
        /// Every create, add and export method reads from or writes to this builder. It is public,
        /// so addSequency can reach another instance's command array, count and start index
        /// directly.
        /// </summary>
        public ControlUnit.Pulsprogramm cUnit;
        /// <summary>
        /// Gates file output: getCommandArray, writeToFile64 and writeToFileU16 write no file while
        /// this is false.
        /// </summary>
        public Boolean DebugEnableU64 = false;
        /// <summary>
        /// When true, both addSequency overloads route to addSequencyAndReduce, which appends
        /// through cUnit.addCommandArrayAndReduce and passes no start index.
        /// </summary>
        public Boolean ReduceCommands_Averaging = false;

        /// <summary>
        /// Set at the end of createSequency and cleared only by clearCommmandArray. createSequency
        /// throws while it is true, and the addSequency paths use it so a source sequence is built
        /// at most once.
        /// </summary>
        private Boolean _Created = false;
        public Boolean Created { get { return _Created; } }
        /// <summary>
        /// Set by Compose and reset by clearCommmandArray.
        /// </summary>
        private Boolean _Composed;

        /// <summary>
        /// Read by createSequency and written by the pass methods. XMLLoadMySequency replaces the
        /// whole object.
        /// </summary>
        public Sequency mySequency = new Sequency();
        /// <summary>
        /// Copied into cUnit.FPGA_reduce_commands at the start of createSequency, so a change takes
        /// effect only on the next build.
        /// </summary>
        public Boolean ReduceCommands = true;
        /// <summary>
        /// When false, createSequency skips checkElements. Mismatched tables then show up, if at
        /// all, as a wrapped exception from one of the copy methods.
        /// </summary>
        public Boolean Enable_CheckElements = true;

        /// <summary>
        /// Folder for the debug dump in getCommandArray. The dump is written only when
        /// DebugEnableU64 is true and Directory.Exists reports this path as present.
        /// </summary>
        public String DebugDirectory = "-1";

        /// <summary>
        /// Backing value for clockDivisor. The parameterless constructor copies it straight into
        /// cUnit, so both start at 4.
        /// </summary>
        int _clockDivisor = 4;

        /// <summary>
        /// Starts with an empty command array and with placeholder tables built with (1, 1) for
        /// pulse channels 0 and 1, digital IO and raw commands. Gradients, acquisition and the time
        /// arrays are not set here.
        /// </summary>
        public MRISequency()
        {
            cUnit = new ControlUnit.Pulsprogramm();
            // Writes the default divisor into cUnit before any command is made, so the builder and
            // this wrapper agree from the start.
            cUnit.clockDivisor = this._clockDivisor;
            cUnit.clearCommandArray();
            mySequency.myHFPulsesCh0 = new HFPulses(1, 1);
            mySequency.myHFPulsesCh0.Channel = 0;
            mySequency.myHFPulsesCh1 = new HFPulses(1, 1);
            mySequency.myHFPulsesCh1.Channel = 1;
            mySequency.myDigitalIO = new DigitalIO(1, 1);
            mySequency.mySequencyCommands = new SequencyCommands(1, 1);
            this._Created = false;
            _Composed = false;

        }
        /// <summary>
        /// Same set-up as the parameterless constructor, except that the divisor comes from
        /// clockDiv.
        /// </summary>
        public MRISequency(int clockDiv)
        {
            cUnit = new ControlUnit.Pulsprogramm();
            // Goes through the property, which writes into cUnit. This line must therefore stay
            // after cUnit is created.
            clockDivisor=clockDiv;
            cUnit.clearCommandArray();
            mySequency.myHFPulsesCh0 = new HFPulses(1, 1);
            mySequency.myHFPulsesCh0.Channel = 0;
            mySequency.myHFPulsesCh1 = new HFPulses(1, 1);
            mySequency.myHFPulsesCh1.Channel = 1;
            mySequency.myDigitalIO = new DigitalIO(1, 1);
            mySequency.mySequencyCommands = new SequencyCommands(1, 1);
            this._Created = false;
            _Composed = false;

        }
        /// <summary>
        /// Every write goes to both cUnit and _clockDivisor, so a read reports the divisor cUnit
        /// was last given.
        /// </summary>
        public int clockDivisor
        {
            get { return this._clockDivisor; }
            set { cUnit.clockDivisor = value; this._clockDivisor = value; }
        }
        /// <summary>
        /// Reports the same count as commandCountU64: the number of 64-bit commands in cUnit.
        /// </summary>
        public int commandCount
        {
            get { return cUnit.commandCountU64; }
        }
        /// <summary>
        /// Each read first recomputes the per-repetition counts in cUnit, so the result matches the
        /// commands present at that moment. CommandsPerTrepU64 does exactly the same work.
        /// </summary>
        public int[] CommandsPerTrep
        {
            get { cUnit.calcCommandsPerTrep(); return cUnit.commandsPerTrepU64; }
        }
        public int commandCountU64
        {
            get { return cUnit.commandCountU64; }
        }
        public int[] CommandsPerTrepU64
        {
            get { cUnit.calcCommandsPerTrep(); return cUnit.commandsPerTrepU64; }
        }
        /// <summary>
        /// Returns cUnit's own array, so writes through the result change the program.
        /// commandCountU64, not the array length, is the bound the index methods below use.
        /// </summary>
        public ulong[] CommandArrayU64_GetAll()
        {
            return cUnit.commandArrayU64;
        }
        /// <summary>
        /// An index at or beyond commandCountU64 yields 0 instead of throwing.
        /// </summary>
        public ulong CommandArrayU64_GetIndex(int index)
        {
            if (index < cUnit.commandCountU64) return cUnit.commandArrayU64[index];
            return 0;
        }
        /// <summary>
        /// Writes at or beyond commandCountU64 are ignored, so this can change existing commands
        /// but never extend the program.
        /// </summary>
        public void CommandArrayU64_SetIndex(int index, ulong value)
        {
            if (index < cUnit.commandCountU64) cUnit.commandArrayU64[index] = value;
        }
        /// <summary>
        /// Finds the index of the n-th command whose top 16 bits equal command. A position of 0 or
        /// more counts matches from the front (0 is the first), and a negative one counts from the
        /// back (-1 is the last). It returns -1 when there are too few matches. Example with codes
        /// A B A A at indexes 0 to 3 and command A: position 1 gives 2, position -2 gives 2, and
        /// position 3 gives -1.
        /// </summary>
        public int CommandArrayU64_FindIndex(ushort command, int position)
        {
            int fundNum = 0;
            ushort tmpcmd = 0;
            // A position whose size exceeds the command count can never be reached, so it is
            // rejected before any scan.
            if (Math.Abs(position) > cUnit.commandCountU64) return -1;

            if (position >= 0)
            {
                for (int i = 0; i < cUnit.commandCountU64; i++)
                {
                    // The command code sits in bits 48 to 63 of each word; for example,
                    // 0x0012000000000005 yields 0x0012.
                    tmpcmd = (ushort)((cUnit.commandArrayU64[i] >> 48) & 0xffff);
                    if (command == tmpcmd)
                    {
                        if (position == fundNum) return i;
                        fundNum++;
                    }
                }
            }
            else
            {
                // Backward matches are numbered -1, -2 and so on, so a negative position compares
                // with the counter directly, without a sign change.
                fundNum = -1;
                for (int i = cUnit.commandCountU64 - 1; i >= 0; i--)
                {
                    tmpcmd = (ushort)((cUnit.commandArrayU64[i] >> 48) & 0xffff);
                    if (command == tmpcmd)
                    {
                        if (position == fundNum) return i;
                        fundNum--;
                    }
                }

            }
            return -1;
        }
        /// <summary>
        /// cUnit.Compose always runs before the 16-bit array is handed out, so callers never
        /// compose themselves; every call composes again.
        /// </summary>
        public ushort[] getCommandArray()
        {
            Compose();
            if (DebugEnableU64 && Directory.Exists(DebugDirectory))
            {
               
                // The 64-bit form is written under a fixed file name inside DebugDirectory before
                // the 16-bit array is returned.
                this.cUnit.writeToFile64(DebugDirectory + @"\commandsU64_default.txt", false);
            }
            return cUnit.commandArray;
        }
        /// <summary>
        /// Unlike getCommandArray, this does not compose; it returns whatever
        /// cUnit.getCommandArrayU64 gives.
        /// </summary>
        public ulong[] getCommandArrayU64()
        {
            return this.cUnit.getCommandArrayU64();
        }
        /// <summary>
        /// Writes nothing unless DebugEnableU64 is true; raw is passed to cUnit unchanged.
        /// </summary>
        public void writeToFile64(String filename, Boolean raw)
        {
            if (this.DebugEnableU64)
            {
                cUnit.writeToFile64(filename, raw);
            }
        }
        /// <summary>
        /// Composes before writing, so the 16-bit file matches the current 64-bit commands. Both
        /// steps happen only while DebugEnableU64 is set.
        /// </summary>
        public void writeToFileU16(String filename, Boolean raw)
        {
            if (this.DebugEnableU64)
            {
                Compose();
                cUnit.writeToFileU16(filename);
            }
        }
        /// <summary>
        /// Static and needs no instance. It reorders the arguments for
        /// ControlUnit.Pulsprogramm.extractArrayToFile, which takes the file name first.
        /// </summary>
        public static void exctractArrayToFile(ushort[] commands, String filename)
        {
            ControlUnit.Pulsprogramm.extractArrayToFile(filename, commands);
        }
        /// <summary>
        /// Called only from getCommandArray and writeToFileU16. It records _Composed after cUnit
        /// has composed.
        /// </summary>
        private void Compose()
        {
            cUnit.Compose();
            _Composed = true;
        }
        /// <summary>
        /// Resets both flags and empties cUnit, which is the only way to run createSequency again
        /// on this instance. mySequency and its tables are left as they are.
        /// </summary>
        public void clearCommmandArray()
        {
            _Created = false;
            _Composed = false;
            cUnit.clearCommandArray();

        }
        /// <summary>
        /// Builds the source sequence if needed, then appends its whole 64-bit array and start
        /// index through cUnit.addCommandArray_old, without passing a count.
        /// </summary>
        public void addSequency_old(ref MRISequency mriSequency)
        {
            if (!mriSequency.Created) mriSequency.createSequency();
            cUnit.addCommandArray_old(ref mriSequency.cUnit.commandArrayU64,
                ref mriSequency.cUnit.commandArrayU64_startPPGIndex);
        }

        /// <summary>
        /// Appends another sequence once. The averaging flag picks the reducing path or the plain
        /// path.
        /// </summary>
        public void addSequency(ref MRISequency mriSequency)
        {
            if (this.ReduceCommands_Averaging)
            {
                addSequencyAndReduce(ref mriSequency, 1);
            }
            else
            {
                addSequency(ref mriSequency, 1);
            }
        }
        /// <summary>
        /// Appends another sequence's commands num times in a row. After its first build the source
        /// is reused as it stands, so later edits to its tables have no effect until it is cleared.
        /// With num 0 or less, the source is still built but nothing is appended.
        /// </summary>
        public void addSequency(ref MRISequency mriSequency, int num)
        {
            if (this.ReduceCommands_Averaging)
            {
                addSequencyAndReduce(ref mriSequency, num);
                return;
            }

            // Only Created is checked, so a source built once is never rebuilt here.
            if (!mriSequency.Created) mriSequency.createSequency();
            for (int i = 0; i < num; i++)
            {
                // The source's count and start index travel with its array, so only its used
                // commands are appended.
                cUnit.addCommandArray(ref mriSequency.cUnit.commandArrayU64,
                mriSequency.cUnit.commandCountU64,
                ref mriSequency.cUnit.commandArrayU64_startPPGIndex);
            }
        }
        /// <summary>
        /// Same repetition as the plain path, but through cUnit.addCommandArrayAndReduce, which
        /// receives the array and the count and no start index.
        /// </summary>
        private void addSequencyAndReduce(ref MRISequency mriSequency, int num)
        {
            if (!mriSequency.Created) mriSequency.createSequency();
            for (int i = 0; i < num; i++)
            {
                cUnit.addCommandArrayAndReduce(ref mriSequency.cUnit.commandArrayU64,
                mriSequency.cUnit.commandCountU64);
            }
            
        }
        /// <summary>
        /// Appends one raw 64-bit command straight to cUnit, outside the loop structure of
        /// createSequency.
        /// </summary>
        public void addCommand(ulong command)
        {
            cUnit.addCommand(command);
        }
        /// <summary>
        /// Read-only view of mySequency.MaxLoops, which the pass methods and createSequency raise.
        /// </summary>
        public int MaxLoops
        {
            get { return mySequency.MaxLoops; }
        }
        /// <summary>
        /// Checks that the parallel tables of every component have matching lengths. Every mismatch
        /// is collected into one message, so a single exception lists all problems. For
        /// two-dimensional tables, Length is the total cell count, so total sizes are what get
        /// compared. When anything fails, the table lengths of both pulse channels are appended for
        /// context and an ArgumentException is thrown; otherwise nothing happens.
        /// </summary>
        private void checkElements()
        {
            String fmes = "";
            if (mySequency.myGradient0.Times.Length != mySequency.myGradient0.Amplitudes.Length)
            {
                fmes += "mySequency.myGradient0.Times.Length != mySequency.myGradient0.Amplitudes\n";
            }
            if (mySequency.myGradient0.Elements.Length != mySequency.myGradient0.autoEnd.Length)
            {
                fmes += "mySequency.myGradient0.Elements.Length != mySequency.myGradient0.autoEnd.Length\n";
            }

            if (mySequency.myGradient1.Times.Length != mySequency.myGradient1.Amplitudes.Length)
            {
                fmes += "mySequency.myGradient1.Times.Length != mySequency.myGradient1.Amplitudes\n";
            }
            if (mySequency.myGradient1.Elements.Length != mySequency.myGradient1.autoEnd.Length)
            {
                fmes += "mySequency.myGradient1.Elements.Length != mySequency.myGradient1.autoEnd.Length\n";
            }

            if (mySequency.myGradient2.Times.Length != mySequency.myGradient2.Amplitudes.Length)
            {
                fmes += "mySequency.myGradient2.Times.Length != mySequency.myGradient2.Amplitudes\n";
            }
            if (mySequency.myGradient2.Elements.Length != mySequency.myGradient2.autoEnd.Length)
            {
                fmes += "mySequency.myGradient2.Elements.Length != mySequency.myGradient2.autoEnd.Length\n";
            }

            if (mySequency.myGradient3.Times.Length != mySequency.myGradient3.Amplitudes.Length)
            {
                fmes += "mySequency.myGradient3.Times.Length != mySequency.myGradient3.Amplitudes\n";
            }
            if (mySequency.myGradient3.Elements.Length != mySequency.myGradient3.autoEnd.Length)
            {
                fmes += "mySequency.myGradient3.Elements.Length != mySequency.myGradient3.autoEnd.Length\n";
            }
            // Acquisition per-window tables are compared against StartTime, and its per-loop
            // settings against setPreamplifier.
            if (mySequency.myHFAcquisition.StartTime.Length != mySequency.myHFAcquisition.StopTime.Length)
            {
                fmes += "mySequency.myHFAcquisition.StartTime.Length != mySequency.myHFAcquisition.StopTime.Length\n";
            }
            if (mySequency.myHFAcquisition.StartTime.Length != mySequency.myHFAcquisition.Frequency.Length)
            {
                fmes += "mySequency.myHFAcquisition.StartTime.Length != mySequency.myHFAcquisition.Frequency.Length\n";
            }
            if (mySequency.myHFAcquisition.StartTime.Length != mySequency.myHFAcquisition.Phase.Length)
            {
                fmes += "mySequency.myHFAcquisition.StartTime.Length != mySequency.myHFAcquisition.Phase.Length\n";
            }
            if (mySequency.myHFAcquisition.StartTime.Length != mySequency.myHFAcquisition.DecimationRate.Length)
            {
                fmes += "mySequency.myHFAcquisition.StartTime.Length != mySequency.myHFAcquisition.DecimationRate.Length\n";
            }
            if (mySequency.myHFAcquisition.StartTime.Length != mySequency.myHFAcquisition.SetDecimation.Length)
            {
                fmes += "mySequency.myHFAcquisition.StartTime.Length != mySequency.myHFAcquisition.SetDecimation.Length\n";
            }
            if (mySequency.myHFAcquisition.setPreamplifier.Length != mySequency.myHFAcquisition.autoEnd.Length)
            {
                fmes += "mySequency.myHFAcquisition.setPreamplifier.Length != mySequency.myHFAcquisition.autoEnd.Length\n";
            }
            if (mySequency.myHFAcquisition.setPreamplifier.Length != mySequency.myHFAcquisition.Elements.Length)
            {
                fmes += "mySequency.myHFAcquisition.setPreamplifier.Length != mySequency.myHFAcquisition.Elements.Length\n";
            }
            if (mySequency.myHFAcquisition.setPreamplifier.Length != mySequency.myHFAcquisition.onlyRaw.Length)
            {
                fmes += "mySequency.myHFAcquisition.setPreamplifier.Length != mySequency.myHFAcquisition.onlyRaw.Length\n";
            }
            if (mySequency.myHFAcquisition.setPreamplifier.Length != mySequency.myHFAcquisition.Preamplifier.Length)
            {
                fmes += "mySequency.myHFAcquisition.setPreamplifier.Length != mySequency.myHFAcquisition.Preamplifier.Length\n";
            }
            if (mySequency.myHFAcquisition.setPreamplifier.Length != mySequency.myHFAcquisition.setAutoPowerSyncFrequency.Length)
            {
                fmes += "mySequency.myHFAcquisition.setPreamplifier.Length != mySequency.myHFAcquisition.setAutoPowerSyncFrequency.Length\n";
            }
            if (mySequency.myHFAcquisition.setPreamplifier.Length != mySequency.myHFAcquisition.setPowerSyncFrequency.Length)
            {
                fmes += "mySequency.myHFAcquisition.setPreamplifier.Length != mySequency.myHFAcquisition.setPowerSyncFrequency.Length\n";
            }
            // For each pulse channel, the per-element tables are compared against StartTime and
            // the per-loop settings against Elements.
            if (mySequency.myHFPulsesCh0.StartTime.Length != mySequency.myHFPulsesCh0.StopTime.Length)
            {
                fmes += "mySequency.myHFPulsesCh0.StartTime.Length != mySequency.myHFPulsesCh0.StopTime.Length\n";
            }
            if (mySequency.myHFPulsesCh0.StartTime.Length != mySequency.myHFPulsesCh0.Frequency.Length)
            {
                fmes += "mySequency.myHFPulsesCh0.StartTime.Length != mySequency.myHFPulsesCh0.Frequency.Length\n";
            }
            if (mySequency.myHFPulsesCh0.StartTime.Length != mySequency.myHFPulsesCh0.Phase.Length)
            {
                fmes += "mySequency.myHFPulsesCh0.StartTime.Length != mySequency.myHFPulsesCh0.Phase.Length\n";
            }
            if (mySequency.myHFPulsesCh0.StartTime.Length != mySequency.myHFPulsesCh0.Power.Length)
            {
                fmes += "mySequency.myHFPulsesCh0.StartTime.Length != mySequency.myHFPulsesCh0.Power.Length\n";
            }
            if (mySequency.myHFPulsesCh0.Elements.Length != mySequency.myHFPulsesCh0.BlankAfter.Length)
            {
                fmes += "mySequency.myHFPulsesCh0.Elements.Length != mySequency.myHFPulsesCh0.BlankAfter.Length\n";
            }
            if (mySequency.myHFPulsesCh0.Elements.Length != mySequency.myHFPulsesCh0.PulseOffset.Length)
            {
                fmes += "mySequency.myHFPulsesCh0.Elements.Length != mySequency.myHFPulsesCh0.PulseOffset.Length\n";
            }
            if (mySequency.myHFPulsesCh0.Elements.Length != mySequency.myHFPulsesCh0.setBlankAfter.Length)
            {
                fmes += "mySequency.myHFPulsesCh0.Elements.Length != mySequency.myHFPulsesCh0.setBlankAfter.Length\n";
            }
            if (mySequency.myHFPulsesCh0.Elements.Length != mySequency.myHFPulsesCh0.setPulseOffset.Length)
            {
                fmes += "mySequency.myHFPulsesCh0.Elements.Length != mySequency.myHFPulsesCh0.setPulseOffset.Length\n";
            }
            if (mySequency.myHFPulsesCh0.Elements.Length != mySequency.myHFPulsesCh0.setSwitchMode.Length)
            {
                fmes += "mySequency.myHFPulsesCh0.Elements.Length != mySequency.myHFPulsesCh0.setSwitchMode.Length\n";
            }
            if (mySequency.myHFPulsesCh0.Elements.Length != mySequency.myHFPulsesCh0.setNetworkForward.Length)
            {
                fmes += "mySequency.myHFPulsesCh0.Elements.Length != mySequency.myHFPulsesCh0.setNetworkForward.Length\n";
            }
            if (mySequency.myHFPulsesCh0.Elements.Length != mySequency.myHFPulsesCh0.setNetworkMode.Length)
            {
                fmes += "mySequency.myHFPulsesCh0.Elements.Length != mySequency.myHFPulsesCh0.setNetworkMode.Length\n";
            }
            if (mySequency.myHFPulsesCh1.StartTime.Length != mySequency.myHFPulsesCh1.StopTime.Length)
            {
                fmes += "mySequency.myHFPulsesCh1.StartTime.Length != mySequency.myHFPulsesCh1.StopTime.Length\n";
            }
            if (mySequency.myHFPulsesCh1.StartTime.Length != mySequency.myHFPulsesCh1.Frequency.Length)
            {
                fmes += "mySequency.myHFPulsesCh1.StartTime.Length != mySequency.myHFPulsesCh1.Frequency.Length\n";
            }
            if (mySequency.myHFPulsesCh1.StartTime.Length != mySequency.myHFPulsesCh1.Phase.Length)
            {
                fmes += "mySequency.myHFPulsesCh1.StartTime.Length != mySequency.myHFPulsesCh1.Phase.Length\n";
            }
            if (mySequency.myHFPulsesCh1.StartTime.Length != mySequency.myHFPulsesCh1.Power.Length)
            {
                fmes += "mySequency.myHFPulsesCh1.StartTime.Length != mySequency.myHFPulsesCh1.Power.Length\n";
            }
            if (mySequency.myHFPulsesCh1.Elements.Length != mySequency.myHFPulsesCh1.BlankAfter.Length)
            {
                fmes += "mySequency.myHFPulsesCh1.Elements.Length != mySequency.myHFPulsesCh1.BlankAfter.Length\n";
            }
            if (mySequency.myHFPulsesCh1.Elements.Length != mySequency.myHFPulsesCh1.PulseOffset.Length)
            {
                fmes += "mySequency.myHFPulsesCh1.Elements.Length != mySequency.myHFPulsesCh1.PulseOffset.Length\n";
            }
            if (mySequency.myHFPulsesCh1.Elements.Length != mySequency.myHFPulsesCh1.setBlankAfter.Length)
            {
                fmes += "mySequency.myHFPulsesCh1.Elements.Length != mySequency.myHFPulsesCh1.setBlankAfter.Length\n";
            }
            if (mySequency.myHFPulsesCh1.Elements.Length != mySequency.myHFPulsesCh1.setPulseOffset.Length)
            {
                fmes += "mySequency.myHFPulsesCh1.Elements.Length != mySequency.myHFPulsesCh1.setPulseOffset.Length\n";
            }
            if (mySequency.myHFPulsesCh1.Elements.Length != mySequency.myHFPulsesCh1.setSwitchMode.Length)
            {
                fmes += "mySequency.myHFPulsesCh1.Elements.Length != mySequency.myHFPulsesCh1.setSwitchMode.Length\n";
            }
            if (mySequency.myHFPulsesCh1.Elements.Length != mySequency.myHFPulsesCh1.setNetworkForward.Length)
            {
                fmes += "mySequency.myHFPulsesCh1.Elements.Length != mySequency.myHFPulsesCh1.setNetworkForward.Length\n";
            }
            if (mySequency.myHFPulsesCh1.Elements.Length != mySequency.myHFPulsesCh1.setNetworkMode.Length)
            {
                fmes += "mySequency.myHFPulsesCh1.Elements.Length != mySequency.myHFPulsesCh1.setNetworkMode.Length\n";
            }
            if (mySequency.myDigitalIO.Elements.Length != mySequency.myDigitalIO.autoEnd.Length)
            {
                fmes += "mySequency.myDigitalIO.Elements.Length != mySequency.myDigitalIO.autoEnd.Length\n";
            }            
            // Any recorded mismatch makes fmes longer than one character, so this test is true
            // exactly when a check above failed.
            if (fmes.Length > 1)
            {
                fmes += "\n--INFO Pulse0";
                fmes += "\nmySequency.myHFPulsesCh0.StartTime.Length=" + mySequency.myHFPulsesCh0.StartTime.Length.ToString();
                fmes += "\nmySequency.myHFPulsesCh0.StopTime.Length=" + mySequency.myHFPulsesCh0.StopTime.Length.ToString();
                fmes += "\nmySequency.myHFPulsesCh0.Frequency.Length=" + mySequency.myHFPulsesCh0.Frequency.Length.ToString();
                fmes += "\nmySequency.myHFPulsesCh0.Phase.Length=" + mySequency.myHFPulsesCh0.Phase.Length.ToString();
                fmes += "\nmySequency.myHFPulsesCh0.Power.Length=" + mySequency.myHFPulsesCh0.Power.Length.ToString();

                fmes += "\n--INFO Pulse1";
                fmes += "\nmySequency.myHFPulsesCh1.StartTime.Length=" + mySequency.myHFPulsesCh1.StartTime.Length.ToString();
                fmes += "\nmySequency.myHFPulsesCh1.StopTime.Length=" + mySequency.myHFPulsesCh1.StopTime.Length.ToString();
                fmes += "\nmySequency.myHFPulsesCh1.Frequency.Length=" + mySequency.myHFPulsesCh1.Frequency.Length.ToString();
                fmes += "\nmySequency.myHFPulsesCh1.Phase.Length=" + mySequency.myHFPulsesCh1.Phase.Length.ToString();
                fmes += "\nmySequency.myHFPulsesCh1.Power.Length=" + mySequency.myHFPulsesCh1.Power.Length.ToString();
                throw new System.ArgumentException(fmes);
                
            }
        }
        /// <summary>
        /// Turns the tables into commands, once per clear. MaxLoops is first raised to the largest
        /// loop count among the components and the two time arrays. Each loop then emits, in this
        /// fixed order: load time, pulse channel 0, pulse channel 1, digital IO, acquisition,
        /// gradients 0 to 3, repetition time and raw commands. A component with fewer loops than
        /// MaxLoops adds nothing for the remaining loops.
        /// </summary>
        public void createSequency()
        {
            // This guard holds until clearCommmandArray resets Created.
            if (Created) throw new System.ArgumentException("Sequency allready created.");

            if (Enable_CheckElements)
            {
                checkElements();
            }

            // MaxLoops is only ever raised here, so a larger value set earlier by a pass method is
            // kept. Example: pulse channel 0 with 4 loops and 6 repetition times give MaxLoops 6,
            // and loops 4 and 5 carry no channel 0 pulses.
            if (mySequency.MaxLoops <= mySequency.myHFPulsesCh0.Loops)
            {
                mySequency.MaxLoops = mySequency.myHFPulsesCh0.Loops;
            }
            if (mySequency.MaxLoops <= mySequency.myHFPulsesCh1.Loops)
            {
                mySequency.MaxLoops = mySequency.myHFPulsesCh1.Loops;
            }
            if (mySequency.MaxLoops <= mySequency.myDigitalIO.Loops)
            {
                mySequency.MaxLoops = mySequency.myDigitalIO.Loops;
            }
            if (mySequency.MaxLoops <= mySequency.myHFAcquisition.Loops)
            {
                mySequency.MaxLoops = mySequency.myHFAcquisition.Loops;
            }
            if (mySequency.MaxLoops <= mySequency.myGradient0.Loops)
            {
                mySequency.MaxLoops = mySequency.myGradient0.Loops;
            }
            if (mySequency.MaxLoops <= mySequency.myGradient1.Loops)
            {
                mySequency.MaxLoops = mySequency.myGradient1.Loops;
            }
            if (mySequency.MaxLoops <= mySequency.myGradient2.Loops)
            {
                mySequency.MaxLoops = mySequency.myGradient2.Loops;
            }
            if (mySequency.MaxLoops <= mySequency.myGradient3.Loops)
            {
                mySequency.MaxLoops = mySequency.myGradient3.Loops;
            }

            // The two time arrays hold one entry per loop, so their lengths act as loop counts.
            if (mySequency.MaxLoops <= mySequency.myCommandLoadTimes.Length)
            {
                mySequency.MaxLoops = mySequency.myCommandLoadTimes.Length;
            }
            if (mySequency.MaxLoops <= mySequency.myRepetitionTimes.Length)
            {
                mySequency.MaxLoops = mySequency.myRepetitionTimes.Length;
            }

            // Set before the loop, so every block created below is built with the same reduction
            // setting.
            cUnit.FPGA_reduce_commands = this.ReduceCommands;
            //
            //Here we use the main loop over all Loops of the sequency.
            //
            for (int lid = 0; lid < mySequency.MaxLoops; lid++)
            {
                // A loop's load time is emitted before any of that loop's element blocks.
                if (lid < mySequency.myCommandLoadTimes.Length)
                {
                    cUnit.createCommandLoadTime(mySequency.myCommandLoadTimes[lid]);
                }
                // A loop with elements gets its pulse block. An empty loop gets an end block only
                // when its autoEnd entry is set, and nothing otherwise. The components below
                // follow the same rule.
                if (lid < mySequency.myHFPulsesCh0.Loops)
                {
                    if (mySequency.myHFPulsesCh0.Elements[lid] > 0)
                    {
                        createHFPulses(ref mySequency.myHFPulsesCh0, lid);
                    }
                    else if (mySequency.myHFPulsesCh0.autoEnd[lid])
                    {
                        endPulse(ref mySequency.myHFPulsesCh0, lid);
                    }
                }
                if (lid < mySequency.myHFPulsesCh1.Loops)
                {
                    if (mySequency.myHFPulsesCh1.Elements[lid] > 0)
                    {
                        createHFPulses(ref mySequency.myHFPulsesCh1, lid);
                    }
                    else if (mySequency.myHFPulsesCh1.autoEnd[lid])
                    {
                        endPulse(ref mySequency.myHFPulsesCh1, lid);
                    }
                }

                if (lid < mySequency.myDigitalIO.Loops)
                {
                    if (mySequency.myDigitalIO.Elements[lid] > 0)
                    {
                        createIOs(ref mySequency.myDigitalIO, lid);
                    }
                    else if (mySequency.myDigitalIO.autoEnd[lid])
                    {
                        endIOs(ref mySequency.myDigitalIO, lid);
                    }
                }
                if (lid < mySequency.myHFAcquisition.Loops)
                {
                    if (mySequency.myHFAcquisition.Elements[lid] > 0)
                    {
                        createHFAcquisitions(ref mySequency.myHFAcquisition, lid);
                    }
                    else if (mySequency.myHFAcquisition.autoEnd[lid])
                    {
                        endAcqs(ref mySequency.myHFAcquisition, lid);
                    }
                }
                if (lid < mySequency.myGradient0.Loops)
                {
                    if (mySequency.myGradient0.Elements[lid] > 0)
                    {
                        createGradients(ref mySequency.myGradient0, lid);
                    }
                    else if (mySequency.myGradient0.autoEnd[lid])
                    {
                        endGradient(ref mySequency.myGradient0, lid);
                    }
                }
                if (lid < mySequency.myGradient1.Loops)
                {
                    if (mySequency.myGradient1.Elements[lid] > 0)
                    {
                        createGradients(ref mySequency.myGradient1, lid);
                    }
                    else if (mySequency.myGradient1.autoEnd[lid])
                    {
                        endGradient(ref mySequency.myGradient1, lid);
                    }
                }
                if (lid < mySequency.myGradient2.Loops)
                {
                    if (mySequency.myGradient2.Elements[lid] > 0)
                    {
                        createGradients(ref mySequency.myGradient2, lid);
                    }
                    else if (mySequency.myGradient2.autoEnd[lid])
                    {
                        endGradient(ref mySequency.myGradient2, lid);
                    }
                }
                if (lid < mySequency.myGradient3.Loops)
                {
                    if (mySequency.myGradient3.Elements[lid] > 0)
                    {
                        createGradients(ref mySequency.myGradient3, lid);
                    }
                    else if (mySequency.myGradient3.autoEnd[lid])
                    {
                        endGradient(ref mySequency.myGradient3, lid);
                    }
                }
                // The repetition time comes after all of the loop's element blocks.
                if (lid < mySequency.myRepetitionTimes.Length)
                {
                    cUnit.createRepetitionTimeData(mySequency.myRepetitionTimes[lid]);
                }
                // Raw commands come last in each loop; a loop whose element count is zero adds
                // none.
                if (lid < mySequency.mySequencyCommands.Loops)
                {
                    if (mySequency.mySequencyCommands.Elements[lid] > 0) addCommands(lid);
                }
            }
            // Reached only when every loop was built. An exception on the way leaves Created
            // false, while cUnit keeps whatever had already been added.
            this._Created = true;
        }
        /// <summary>
        /// Emits a one-element pulse whose start and stop lie 2e-6 and 1e-6 below
        /// cUnit.TIME_MAX_35, giving a window 1e-6 long. RF values come from column 0 of row index
        /// and the loop-wide settings from entry index. The emitted block has autoEnd cleared.
        /// </summary>
        private void endPulse(ref HFPulses pulse, int index)
        {
            if (pulse.autoEnd[index])
            {
                ControlUnit.HFPulses e = new ControlUnit.HFPulses(1);
                e.StartTime[0] = cUnit.TIME_MAX_35 -2e-6;
                e.StopTime[0] = cUnit.TIME_MAX_35 -1e-6;
                e.Frequency[0] = pulse.Frequency[index, 0];
                e.Phase[0] = pulse.Phase[index, 0];
                e.Power[0] = pulse.Power[index, 0];
                e.setNetworkForward = pulse.setNetworkForward[index];
                e.setNetworkMode = pulse.setNetworkMode[index];
                e.setSwitchMode = pulse.setSwitchMode[index];
                e.setPulseOffset = pulse.setPulseOffset[index];
                e.PulseOffset = pulse.PulseOffset[index];
                e.AddChannel[0] = pulse.AddChannel[index,0];
                e.BlankACQAfter[0] = pulse.BlankACQAfter[index,0];
                e.setBlankAfter = pulse.setBlankAfter[index];
                e.BlankAfter = pulse.BlankAfter[index];
                e.autoEnd = false;
                e.Channel = pulse.Channel;
                cUnit.createHFPulses(ref e);
            }


        }
        /// <summary>
        /// Emits one IO event with value 0 at 2e-6 below cUnit.TIME_MAX_35. Unlike the pulse and
        /// acquisition variants, it does not recheck autoEnd, and it sets autoEnd on the emitted
        /// block.
        /// </summary>
        private void endIOs(ref DigitalIO ios, int index)
        {
            try
            {
                ControlUnit.DigitalIO e = new ControlUnit.DigitalIO(1);
                e.EventTime[0] = cUnit.TIME_MAX_35 - 2e-6;
                e.IOValues[0] = 0;
                e.autoEnd = true;
                cUnit.createIOs(ref e);
                
            }
            catch (Exception error)
            {
                // Any failure is rethrown as ArgumentException carrying this method's signature,
                // the original message and its source, so the caller can see which build step
                // failed.
                throw new System.ArgumentException("in private void endIOs(ref DigitalIO ios, int index)\n" + error.Message + "\n" + error.Source + "\n");
            }
        }
        /// <summary>
        /// Mirrors endPulse: a single acquisition window from 2e-6 to 1e-6 below cUnit.TIME_MAX_35.
        /// Both frequencies and phases, decimation and data mode come from column 0 of row index,
        /// and the loop-wide acquisition settings from entry index.
        /// </summary>
        private void endAcqs(ref HFAcquisition acqs, int index)
        {
            if (acqs.autoEnd[index])
            {
                ControlUnit.HFAcquisition e = new ControlUnit.HFAcquisition(1);
                e.StartTime[0] = cUnit.TIME_MAX_35 - 2.0e-6;
                e.StopTime[0] = cUnit.TIME_MAX_35 - 1.0e-6;
                e.Frequency[0] = acqs.Frequency[index, 0];
                e.Frequency2[0] = acqs.Frequency2[index, 0];
                e.Phase[0] = acqs.Phase[index, 0];
                e.Phase2[0] = acqs.Phase2[index, 0];
                e.SetDecimation[0] = acqs.SetDecimation[index, 0];
                e.DecimationRate[0] = acqs.DecimationRate[index, 0];
                e.DataMode[0] = acqs.DataMode[index, 0];
                e.onlyRaw = acqs.onlyRaw[index];
                e.Preamplifier = acqs.Preamplifier[index];
                e.setPreamplifier = acqs.setPreamplifier[index];
                e.setAutoPowerSyncFrequency = acqs.setAutoPowerSyncFrequency[index];
                e.fPowerSync = acqs.fPowerSync[index];
                e.setPowerSyncFrequency = acqs.setPowerSyncFrequency[index];
                e.autoEnd = false;
                cUnit.createHFAcquisitions(ref e);
            }
        }
        /// <summary>
        /// Emits a two-point gradient running from time 0 to 1e-6 below cUnit.TIME_MAX_35, with
        /// both points at the amplitude in column 0 of row index. GradModule is copied unrounded,
        /// while createGradients rounds it.
        /// </summary>
        private void endGradient(ref Gradient grad, int index)
        {
            ControlUnit.Gradient e = new ControlUnit.Gradient(2);
            e.GradModule = grad.GradModule;
            e.autoEnd = true;
            e.Times[0] = 0.0;
            e.Times[1] = cUnit.TIME_MAX_35 - 1.0e-6;
            e.Amplitudes[0] = grad.Amplitudes[index, 0];
            e.Amplitudes[1] = grad.Amplitudes[index, 0];
            cUnit.createGradients(ref e);
        }
        /// <summary>
        /// Copies one loop of pulse elements into a unit pulse block. The loop-wide settings are
        /// taken from entry index, and each element's timing and RF values from row index.
        /// </summary>
        private void createHFPulses(ref HFPulses pulses, int index)
        {
            // An index beyond the bounds of any table ends up here and is rethrown as an
            // ArgumentException naming this method. This is how mismatched tables surface when
            // checkElements is skipped.
            try
            {
                if (pulses.Elements[index] > 0)
                {
                    
                    // Row index of each two-dimensional table must have at least Elements[index]
                    // columns, because the copy loop below reads that many.
                    ControlUnit.HFPulses e = new ControlUnit.HFPulses(pulses.Elements[index]);
                    e.setBlankAfter = pulses.setBlankAfter[index];
                    e.setPulseOffset = pulses.setPulseOffset[index];
                    e.setNetworkMode = pulses.setNetworkMode[index];
                    e.setNetworkForward = pulses.setNetworkForward[index];
                    e.setSwitchMode = pulses.setSwitchMode[index];
                    e.autoEnd = pulses.autoEnd[index];
                    e.Channel = pulses.Channel;
                    e.adressOffset = 0;
                    e.BlankAfter = pulses.BlankAfter[index];
                    e.PulseOffset = pulses.PulseOffset[index];
                    for (int j = 0; j < pulses.Elements[index]; j++)
                    {
                        e.StartTime[j] = pulses.StartTime[index, j];
                        e.StopTime[j] = pulses.StopTime[index, j];
                        e.Power[j] = pulses.Power[index, j];
                        e.Frequency[j] = pulses.Frequency[index, j];
                        e.Phase[j] = pulses.Phase[index, j];
                        e.AddChannel[j] = pulses.AddChannel[index, j];
                        e.BlankACQAfter[j] = pulses.BlankACQAfter[index, j];
                    }
                    cUnit.createHFPulses(ref e);
                   
                }
            }
            catch (Exception error)
            {
                throw new System.ArgumentException("in  private void createHFPulses(ref HFPulses pulses,int index)\n" + error.Message + "\n" + error.Source + "\n");

            }
        }
        private void createIOs(ref DigitalIO iovalues, int index)
        {
            try
            {
                if (iovalues.Elements[index] > 0)
                {
                    
                    // The unit block is sized to exactly this loop's element count. Only the first
                    // Elements[index] entries of row index are read.
                    ControlUnit.DigitalIO e = new ControlUnit.DigitalIO(iovalues.Elements[index]);
                    // autoEnd travels with this block; endIOs is called instead only for loops
                    // without events.
                    e.autoEnd = iovalues.autoEnd[index];
                    e.adressOffset = 0;
                    for (int j = 0; j < iovalues.Elements[index]; j++)
                    {
                        e.EventTime[j] = iovalues.EventTime[index, j];
                        e.IOValues[j] = iovalues.IOValues[index, j];
                    }
                    cUnit.createIOs(ref e);
                    
                }
            }
            catch (Exception error)
            {
                throw new System.ArgumentException("in  private void createIOs(ref DigitalIO iovalues, int index)\n" + error.Message + "\n" + error.Source + "\n");

            }
        }
        /// <summary>
        /// Copies row index of the amplitude and time tables into a block of Elements[index] points
        /// for one gradient module.
        /// </summary>
        private void createGradients(ref Gradient grad, int index)
        {
            try
            {
                if (grad.Elements[index] > 0)
                {
                    ControlUnit.Gradient e = new ControlUnit.Gradient(grad.Elements[index]);
                    // The module number is rounded before it reaches cUnit; for example, 2.0000001
                    // becomes 2.
                    e.GradModule = Math.Round(grad.GradModule);
                    e.autoEnd = grad.autoEnd[index];
                    for (int j = 0; j < grad.Elements[index]; j++)
                    {
                        e.Amplitudes[j] = grad.Amplitudes[index, j];
                        e.Times[j] = grad.Times[index, j];
                    }
                    cUnit.createGradients(ref e);
                }
            }
            catch (Exception error)
            {
                throw new System.ArgumentException("in private void createGradients(ref Gradient grad, int index)\n" + error.Message + "\n" + error.Source + "\n");

            }
        }
        private void createHFAcquisitions(ref HFAcquisition acqs, int index)
        {
            try
            {
                if (acqs.Elements[index] > 0)
                {
                    // Loop-wide settings come from entry index. Per-window settings, including both
                    // frequencies and both phases, come from row index.
                    ControlUnit.HFAcquisition e = new ControlUnit.HFAcquisition(acqs.Elements[index]);
                    e.autoEnd = acqs.autoEnd[index];
                    e.onlyRaw = acqs.onlyRaw[index];
                    e.setPreamplifier = acqs.setPreamplifier[index];
                    e.Preamplifier = acqs.Preamplifier[index];
                    e.fPowerSync = acqs.fPowerSync[index];
                    e.setAutoPowerSyncFrequency = acqs.setAutoPowerSyncFrequency[index];
                    e.setPowerSyncFrequency = acqs.setPowerSyncFrequency[index];                    
                    for (int j = 0; j < acqs.Elements[index]; j++)
                    {
                        e.StartTime[j] = acqs.StartTime[index, j];
                        e.StopTime[j] = acqs.StopTime[index, j];
                        e.DecimationRate[j] = acqs.DecimationRate[index, j];
                        e.SetDecimation[j] = acqs.SetDecimation[index, j];
                        e.DataMode[j] = acqs.DataMode[index, j];
                        e.Frequency[j] = acqs.Frequency[index, j];
                        e.Frequency2[j] = acqs.Frequency2[index, j];
                        e.Phase[j] = acqs.Phase[index, j];
                        e.Phase2[j] = acqs.Phase2[index, j];
                    }
                    // cUnit.lastAutoPowerSync_Freq_fLarmor is zeroed only for loop 0, so each
                    // build starts from 0, while later loops see whatever the earlier ones left.
                    // If loop 0 has no acquisition elements, this reset does not happen.
                    if (index == 0)cUnit.lastAutoPowerSync_Freq_fLarmor = 0.0;
                    cUnit.createHFAcquisitions(ref e);
                }
            }
            catch (Exception error)
            {
                throw new System.ArgumentException("in private void createHFAcquisitions(ref HFAcquisition acqs, int index)\n" + error.Message + "\n" + error.Source + "\n");

            }
        }
        /// <summary>
        /// Stores the table in the slot chosen by its Channel, 0 or 1, and raises MaxLoops to its
        /// loop count. Any other channel throws before anything is stored.
        /// </summary>
        public void passHFPulses(HFPulses pulses)
        {
            if (pulses.Channel == 0) mySequency.myHFPulsesCh0 = pulses;
            else if (pulses.Channel == 1) mySequency.myHFPulsesCh1 = pulses;
            else throw new System.ArgumentException("Invalid pulses.Channel=" + pulses.Channel.ToString());
            if (pulses.Loops >= mySequency.MaxLoops) mySequency.MaxLoops = pulses.Loops;
        }
        /// <summary>
        /// MaxLoops is never lowered, so passing a table with fewer loops keeps an earlier higher
        /// value.
        /// </summary>
        public void passDigitalIO(DigitalIO digitalios)
        {
            mySequency.myDigitalIO = digitalios;
            if (digitalios.Loops >= mySequency.MaxLoops) mySequency.MaxLoops = digitalios.Loops;
        }
        /// <summary>
        /// GradModule must lie between 0 and 3, and only the exact values 0.0, 1.0, 2.0 and 3.0
        /// select one of the four gradient slots.
        /// </summary>
        public void passGradients(Gradient grad)
        {
            if ((grad.GradModule < 0.0) || (grad.GradModule > 3.0)) throw new System.ArgumentException("grad.GradModule > 3");
            if (grad.GradModule == 0.0) mySequency.myGradient0 = grad;
            if (grad.GradModule == 1.0) mySequency.myGradient1 = grad;
            if (grad.GradModule == 2.0) mySequency.myGradient2 = grad;
            if (grad.GradModule == 3.0) mySequency.myGradient3 = grad;
            if (grad.Loops >= mySequency.MaxLoops) mySequency.MaxLoops = grad.Loops;
        }
        /// <summary>
        /// Replaces the acquisition table and raises MaxLoops to its loop count if that is larger.
        /// </summary>
        public void passHFAcquisitions(HFAcquisition acqs)
        {
            mySequency.myHFAcquisition = acqs;
            if (acqs.Loops >= mySequency.MaxLoops) mySequency.MaxLoops = acqs.Loops;
        }
        /// <summary>
        /// Each repetition time belongs to one loop, so the array length counts as a loop count.
        /// </summary>
        public void passRepetitionTimeData(double[] treps)
        {
            mySequency.myRepetitionTimes = treps;
            if (treps.Length >= mySequency.MaxLoops) mySequency.MaxLoops = treps.Length;
        }

        /// <summary>
        /// Load times likewise count one per loop, and createSequency emits each at the start of
        /// its loop.
        /// </summary>
        public void passCommandLoadTime(double[] loadtime)
        {
            mySequency.myCommandLoadTimes = loadtime;
            if (loadtime.Length >= mySequency.MaxLoops) mySequency.MaxLoops = loadtime.Length;
        }

        /// <summary>
        /// Row index holds the raw 64-bit words for loop index; createSequency appends them after
        /// that loop's repetition time.
        /// </summary>
        public void passCommands(SequencyCommands commands)
        {
            mySequency.mySequencyCommands = commands;
            if (commands.Loops >= mySequency.MaxLoops) mySequency.MaxLoops = commands.Loops;
        }
        /// <summary>
        /// Appends the first Elements[index] words of row index to cUnit in order. A row shorter
        /// than that ends in the wrapped exception below.
        /// </summary>
        private void addCommands(int index)
        {
            try
            {
                for (int i = 0; i < mySequency.mySequencyCommands.Elements[index]; i++)
                {
                    cUnit.addCommand(mySequency.mySequencyCommands.Commands[index, i]);
                }

            }
            catch (Exception error)
            {
                throw new System.ArgumentException("in private void addCommands(int index)\n" + error.Message + "\n" + error.Source + "\n");
            }
        }
        /// <summary>
        /// Saves mySequency, not the generated commands, as an XML tree whose root element is named
        /// Sequency.
        /// </summary>
        public void XMLSaveMySequency(String file)
        {
            new XDocument(XMLFromValue("Sequency", mySequency)).Save(file);
        }
        /// <summary>
        /// Replaces mySequency with the loaded tables but leaves cUnit and Created unchanged. To
        /// build commands from them, call clearCommmandArray and then createSequency.
        /// </summary>
        public void XMLLoadMySequency(String file)
        {
            mySequency = (Sequency)XMLToValue(XDocument.Load(file).Root, typeof(Sequency));
        }
        /// <summary>
        /// Every public field becomes an element: a number as its invariant text, an array as its
        /// lengths and its values in row order, a part as the elements of its own fields.
        /// </summary>
        private static XElement XMLFromValue(String name, object value)
        {
            XElement element = new XElement(name);
            // Arrays are tested first, since an array is neither primitive nor a composite whose
            // fields should be walked.
            if (value is Array array)
            {
                int[] lengths = new int[array.Rank];
                for (int d = 0; d < array.Rank; d++) lengths[d] = array.GetLength(d);
                List<String> values = new List<String>();
                // foreach over a multidimensional array advances the last index fastest, so a 2×3
                // table is written as [0,0] [0,1] [0,2] [1,0] [1,1] [1,2].
                foreach (object item in array) values.Add(Convert.ToString(item, CultureInfo.InvariantCulture));
                // The flat value list alone would lose the shape, so it is kept in this attribute,
                // e.g. "2 3".
                element.SetAttributeValue("Lengths", String.Join(" ", lengths));
                element.Value = String.Join(" ", values);
            }
            else if (value.GetType().IsPrimitive)
            {
                // The invariant culture keeps the number format independent of the machine's
                // locale, so files read back the same everywhere.
                element.Value = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            else
            {
                // Anything else is walked as a composite, public fields only, each under an
                // element named after the field; properties are not saved.
                foreach (FieldInfo field in value.GetType().GetFields())
                {
                    element.Add(XMLFromValue(field.Name, field.GetValue(value)));
                }
            }
            return element;
        }
        private static object XMLToValue(XElement element, Type type)
        {
            // Rebuilds an array from its Lengths attribute and the flat value list that
            // XMLFromValue wrote.
            if (type.IsArray)
            {
                int[] lengths = Array.ConvertAll(element.Attribute("Lengths").Value.Split(' '), int.Parse);
                // Empty entries are dropped, so a zero-size array, whose text is empty, yields no
                // values.
                String[] values = element.Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                Array array = Array.CreateInstance(type.GetElementType(), lengths);
                int[] index = new int[lengths.Length];
                for (int i = 0; i < values.Length; i++)
                {
                    // Turns the flat position back into indexes, last dimension first, undoing the
                    // order used when saving. Example with lengths 2 and 3: i = 4 gives 4 % 3 = 1
                    // with rest 1, then 1 % 2 = 1, so the value goes to [1,1].
                    int rest = i;
                    for (int d = lengths.Length - 1; d >= 0; d--)
                    {
                        index[d] = rest % lengths[d];
                        rest /= lengths[d];
                    }
                    array.SetValue(Convert.ChangeType(values[i], type.GetElementType(), CultureInfo.InvariantCulture), index);
                }
                return array;
            }
            // Primitive values are parsed with the invariant culture, matching how they were
            // written.
            if (type.IsPrimitive)
            {
                return Convert.ChangeType(element.Value, type, CultureInfo.InvariantCulture);
            }
            // Other types are created with their parameterless constructor and filled field by
            // field from the child element of the same name, so every public field must appear in
            // the file.
            object part = Activator.CreateInstance(type);
            foreach (FieldInfo field in type.GetFields())
            {
                field.SetValue(part, XMLToValue(element.Element(field.Name), field.FieldType));
            }
            return part;
        }
    }
}
