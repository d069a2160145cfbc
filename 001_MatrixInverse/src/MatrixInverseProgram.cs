/*
 * Computes road traffic noise levels at receivers from source, receiver and sound power inputs,
 * and writes a breakdown for each receiver plus a summary table. Main reads Sources.csv and
 * Receivers.csv and groups receivers by the ID text before the first '-'. It turns each Excel
 * worksheet of sound power levels into eight octave-band levels for one flow. Each receiver group
 * then runs as its own parallel iteration, where reflection, diffraction and direct paths are
 * summed as energy into order-wise totals. Summary rows are gathered under a lock and written
 * afterwards in group order, and finally reflection inputs are moved out of their per-group
 * subfolders.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using System.Linq;                  //Import for Enumeration
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Globalization;
using System.Threading;

namespace MatrixInverse
{
    /// <summary>
    /// Main holds the whole calculation: the parallel per-group body reads its lookup tables
    /// through captured locals. Three stand-alone 3D vector helpers sit beside it.
    /// </summary>
    class MatrixInverseProgram
    {
        /// <summary>
        /// Only the first three elements of each array are read, so longer arrays are accepted and
        /// shorter ones throw; e.g. (1,2,3)·(4,5,6) = 4 + 10 + 18 = 32.
        /// </summary>
        public static double DotProduct(double[] point1, double[] point2)
        {
            return point1[0] * point2[0] + point1[1] * point2[1] + point1[2] * point2[2];
        }

        /// <summary>
        /// Returns a new three-element array in x, y, z order and leaves the inputs unchanged; e.g.
        /// (1,0,0) × (0,1,0) gives (0,0,1).
        /// </summary>
        public static double[] CrossProduct(double[] point1, double[] point2)
        {
            return new double[]{ point1[1] * point2[2] - point1[2] * point2[1],
                                  point1[2] * point2[0] - point1[0] * point2[2],
                                  point1[0] * point2[1] - point1[1] * point2[0]};
        }

        /// <summary>
        /// Gives -1, 0 or 1 by dividing the value by its own magnitude; zero is handled separately
        /// because 0/0 would be NaN.
        /// </summary>
        public static double Sign(double value)
        {
            double signedValue;
            if (value == 0)
            {
                signedValue = 0;
            }
            else
            {
                signedValue = value / Math.Abs(value);
            }
            return signedValue;
        }


        static void Main(string[] args)
        {
            string workingDirectory;
            string inputBarrierCSV, inputSourceCSV, inputReceiverCSV;

            int numArguments = args.Length;
            string userName = Environment.UserName;

            // Numbers are read and written with '.' as the decimal separator, on every thread, whatever
            // the machine's culture, so that the comma stays the CSV files' column separator.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            Stopwatch mainStopWatch = new Stopwatch();
            Stopwatch grandTotal = new Stopwatch();

            TimeSpan ts;
            
            // The first argument, if given, is the working directory under which Log, Result and
            // the workbook are looked up; any further arguments are ignored.
            if (args.Length != 0)
            {
                workingDirectory = args[0];
            }
            else
            {
                workingDirectory = Directory.GetCurrentDirectory();
            }

            // Both folders are created up front, so later lookups and writes have a folder even on
            // a first run.
            string inputFileDir = workingDirectory + @"\Log\Reflection_Input-Output";
            string resultFolder = workingDirectory + @"\Result";

            if (!Directory.Exists(inputFileDir))
            {
                Directory.CreateDirectory(inputFileDir);
            }

            if (!Directory.Exists(resultFolder))
            {
                Directory.CreateDirectory(resultFolder);
            } 

            mainStopWatch.Start();

            grandTotal.Start();

            inputBarrierCSV = inputFileDir + @"\Barriers.csv";
            inputSourceCSV = inputFileDir + @"\Sources.csv";
            inputReceiverCSV = inputFileDir + @"\Receivers.csv";


            // All three CSVs must exist; if any is missing, only a message is printed, and the run
            // time is still reported.
            if (!File.Exists(inputSourceCSV) || !File.Exists(inputBarrierCSV) || !File.Exists(inputReceiverCSV))

            {
                Console.WriteLine("Input missing. Please Check.");
            }
            else
            {
                string[] barriersArr = File.ReadAllLines(inputBarrierCSV);
                string[] sourceArr = File.ReadAllLines(inputSourceCSV);
                string[] receiversArr = File.ReadAllLines(inputReceiverCSV);
                // Distinct receiver root IDs in first-seen order; this order drives both the
                // parallel loop indices and the order of rows in the summary.
                List<string> RootRecID_all = new List<string>();

                // ##### Read the Source CSV #####
                int numSources = sourceArr.Length - 1;          //Do not count header
                // Every line after the header counts as a record, so a blank trailing line would
                // be parsed as a record and its parse would throw.
                int numReceivers = receiversArr.Length - 1;
                double[,] sourceCoor = new double[numSources, 3];
                double[,] receiverCoor = new double[numReceivers, 3];

                List<string> recID = new List<string>();

                string[] sourceID = new string[numSources];
                string[] flowID = new string[numSources];

                // Both maps are keyed by full source ID, so a repeated ID in Sources.csv makes Add
                // throw; reflection and diffraction rows look their IDs up here as well.
                Dictionary<string, double> surfaceCorr  = new Dictionary<string, double>();
                Dictionary<string, double> roadType = new Dictionary<string, double>();

                string[] receiverID = new string[numReceivers];
                int[] recFloorLv = new int[numReceivers];
                string[] receiverUse = new string[numReceivers];
            
                // Holds the index of the first source of each new segment after the first; e.g.
                // IDs A-1, A-2, B-1 give SegID [A, B] and break points [2] before the closing
                // entry. A prefix that reappears later is not treated as new.
                List<int> segBreakPoints = new List<int>();
                List<string> SegID = new List<string>();

                int numFlows = 0;
                
                for (int i = 0; i < numSources; i++)
                {
                    // Source columns are 0 ID, 1 flow ID, 2-4 X/Y/Z, 5 road surface correction and
                    // 6 road type; a row with fewer than seven columns throws.
                    string[] splitLine = sourceArr[i + 1].Split(',');        //Skip Head
                    sourceID[i] = splitLine[0];
                    flowID[i] = splitLine[1];
                    surfaceCorr.Add(splitLine[0], double.Parse(splitLine[5]));
                    roadType.Add(splitLine[0], double.Parse(splitLine[6]));

                    string[] segs = sourceID[i].Split('-');
                    if (!SegID.Contains(segs[0]))
                    {
                        if (SegID.Count!= 0)
                        {
                            segBreakPoints.Add(i);
                        }
                        
                        SegID.Add(segs[0]);
                    }
                    numFlows++;

                    for (int j = 0; j < 3; j++)
                    {
                        sourceCoor[i, j] = double.Parse(splitLine[j + 2]);
                    }
                }

                // Appending numSources closes the last segment, so the example above ends as [2,
                // 3] and each pair of neighbouring entries bounds a segment's index range.
                segBreakPoints.Add(numSources);
                
                // ##### Receiver Input #####

                Dictionary<string, List<string>> recIDList = new Dictionary<string, List<string>>();

                for (int i = 0; i < numReceivers; i++)
                {
                    string[] splitLine = receiversArr[i + 1].Split(',');        //Skip Head
                    receiverID[i] = splitLine[0];
                    recID.Add(splitLine[0]);

                    // The root is the receiver ID up to the first '-', or the whole ID when it has
                    // none. recIDList keeps the receivers of each root in file order.
                    string[] temp = recID[i].Split('-');


                    //Keep track of all RootRec as a sub-folder
                    if (!RootRecID_all.Contains(temp[0]))
                    {
                        RootRecID_all.Add(temp[0]);
                        List<string> RecIDSeg = new List<string>();
                        RecIDSeg.Add(receiverID[i]);
                        recIDList.Add(temp[0], RecIDSeg);
                    }

                    else
                    {
                        recIDList[temp[0]].Add(receiverID[i]);
                    }
                    
                    
                    // Column 0 is ReceiverID; Columns 1-3 are X, Y, Z; 4 is Floor Level; 5 is Use
                    for (int j = 0; j < 3; j++)
                    {
                        receiverCoor[i, j] = double.Parse(splitLine[j + 1]);
                    }
                    // Floor level must be a whole number; a decimal value makes int.Parse throw.
                    recFloorLv[i] = int.Parse(splitLine[4]);
                    // Use is trimmed so that surrounding spaces or a trailing carriage return do
                    // not stop it matching the criterion names used later.
                    receiverUse[i] = splitLine[5].Trim();
                }

                
                // ##### Open SWL Input #####
                var excelInst = new Microsoft.Office.Interop.Excel.Application();

                string swlReadFile = workingDirectory + @"\" + "SoundPowerLevel_Results.xlsx";
                Microsoft.Office.Interop.Excel.Workbook excel_workbook = excelInst.Workbooks.Open(swlReadFile);
                Microsoft.Office.Interop.Excel.Sheets excel_sheets = excel_workbook.Worksheets;

                // Alerts and screen updating are switched off after opening, so they apply to the
                // reading and to the close.
                excelInst.DisplayAlerts = false;
                excelInst.ScreenUpdating = false;

                int numFlow = excel_sheets.Count;
                List<string> FlowIDList = new List<string>();
                List<double> ListSWLSource = new List<double>();
                List<List<double>> ListSWLOctave = new List<List<double>>();
                double SWLSource = 0;


                // Each worksheet is one flow, named by the sheet name. Its results go into the
                // three lists at the same index, and later lookups reach them through
                // FlowIDList.IndexOf.
                foreach (Microsoft.Office.Interop.Excel.Worksheet sheet in excel_workbook.Sheets)
                {
                    double SWLEachFlowOverall = 0;
                    double SWL = 0;
                    List<double> curOctaveFlow = new List<double>();

                    // Columns 2 to 9 (B to I) are the eight octave bands from 63 Hz to 8 kHz. Rows
                    // 2 to 4 are summed as energy within each column.
                    for (int i = 2; i < 10; i++)
                    {
                        //Calculate Octave Wise SWL; Moving down rows within individual worksheet
                        double SWLSum = 0;

                        for (int j = 2; j < 5; j++)
                        {
                            // Blank or zero cells add no energy rather than 10^0 = 1, so a 0 dB
                            // entry counts as absent.
                            if (sheet.Cells[j, i].Value2 == null || sheet.Cells[j, i].Value2 == 0)
                            {
                                SWL = 0;
                            }

                            else
                            {
                                // Converts a dB level into relative energy; e.g. 60 dB gives 10^6.
                                SWL = Math.Pow(10, sheet.Cells[j, i].Value2 / 10);
                            }

                            SWLEachFlowOverall += SWL;
                            SWLSum += SWL;
                        }


                        //Calculate Octave Sound Power Level for a worksheet - per flow
                        if (SWLSum > 0)
                        {
                            // Converts back to decibels: two 60 dB cells give 2×10^6, and 10·log10
                            // of that is about 63.0 dB. A column with no energy stores 0 instead
                            // of negative infinity.
                            curOctaveFlow.Add(Math.Log10(SWLSum) * 10);
                        }

                        else
                        {
                            curOctaveFlow.Add(0);
                        }
                    }

                    //Calculate Overall Sound Power Level for a worksheet - per flow

                    if (SWLEachFlowOverall > 0)
                    {
                        // The flow's overall level sums the energy of all 24 cells in the same
                        // way.
                        SWLSource = Math.Log10(SWLEachFlowOverall) * 10;
                    }

                    else
                    {
                        SWLSource = 0;
                    }

                    //Store into #Flows x #Octaves Matrix for later processing
                    ListSWLSource.Add(SWLSource);
                    ListSWLOctave.Add(curOctaveFlow);
                    FlowIDList.Add(sheet.Name);
                }

                // The workbook is closed without saving, and Quit ends the Excel instance before
                // the parallel work starts.
                excel_workbook.Close(false);
                excelInst.Quit();

                string folderReflect = workingDirectory + @"\Log\Reflection_Input-Output\";
                string folderDiffract = workingDirectory + @"\Log\Diffraction_Input-Output\";
                // The summary is written only after the parallel loop, from this thread. Inside
                // the loop, rows are collected per root group instead.
                StreamWriter outputSummary = new StreamWriter(resultFolder + @"\" + "ResultSummary.csv");

                // Maps each root ID to its finished summary rows; the parallel body adds to it
                // under lock(cumOutput).
                Dictionary<string, List<string>> cumOutput = new Dictionary<string, List<string>>();

                outputSummary.WriteLine("REC ID, X, Y, Z, Fl Level, Uses, Criterion-dB(A), Overall-dB(A), Exceedance-dB(A), INMD Type, INMD Config, Mitigated-dB(A),Mit Exceedance-dB(A), Overall Rounded-dB(A), Mitigated Rounded-dB(A)");

                // Runs one iteration per receiver root group. Shared inputs are only read here,
                // while each iteration owns its result list and each receiver owns its breakdown
                // file.
                Parallel.For(0, RootRecID_all.Count, curRootRec =>
                {
                    string curRoot = RootRecID_all[curRootRec];

                    List<string> outputResult = new List<string>();

                double[] weightingFactor = { 0.0765, 0.296, 1.06, 3.08, 6.19, 10.4, 21.9, 65.4 };

                // A-weighting corrections for the eight octave bands. They are added to each band
                // level before the energy sum, so path and overall totals come out in dB(A).
                double[] curAWeight = { -26.2, -16.1, -8.6, -3.2, 0, 1.2, 1, -1.1 };
                    for (int curRec = 0; curRec < recIDList[curRoot].Count; curRec++)
                {
                    string curRecID = recIDList[curRoot][curRec];
                    // Position of the receiver in Receivers.csv, used to index its coordinates,
                    // floor level and use; for a repeated ID, IndexOf returns the first match.
                    int recIndex = recID.IndexOf(curRecID);

                    // Energy accumulators (not dB) for the cumulative totals: index 0 takes
                    // first-order reflections, 1 takes orders one and two, and 2 takes all three
                    // orders. Diffraction and direct sound are added to all three.
                    double[] SPLUpToOrder = new double[3];
                    double[] SPLDiffr = new double[3];
                    double[] SPL = new double[8];
                    List<string> DiffractedSourceID = new List<string>();

                    // One breakdown CSV per receiver in Result, replacing any earlier one. Direct
                    // rows are written first, then reflection rows, then diffraction rows.
                    StreamWriter outputBreakdown = new StreamWriter(resultFolder + @"\" + curRecID + "_breakdown.csv");
                    outputBreakdown.WriteLine(",,,SWL (dB(A)),,,,,,,,,,,,Diffraction Correction dB,,,,,,,,Total by Freq dB");
                    outputBreakdown.WriteLine("Source ID,Flow ID,Road Cat.,63Hz,125Hz,250Hz,500Hz,1kHz,2kHz,4kHz,8kHz,Path,Dist.,Road Surf.,Ground,63Hz,125Hz,250Hz,500Hz,1kHz,2kHz,4kHz,8kHz,63Hz,125Hz,250Hz,500Hz,1kHz,2kHz,4kHz,8kHz,Total-(dB(A))");
                   

                    // Reflection and diffraction rows are buffered here so that they follow the
                    // direct rows in the breakdown.
                    List<string> ReflectionOutput = new List<string>();
                    List<string> DiffractionOutput = new List<string>();
                    
                        //#####Process Reflection Results#####

                        for (int reflOrder = 1; reflOrder < 4; reflOrder++)
                        {
                            // Reflection inputs sit in a per-root subfolder and are named
                            // receiverID_order_Reflection.csv; an order with no such file is
                            // skipped.
                            string filePathRefl = folderReflect + @"\" + curRoot + @"\" + curRecID + @"_" + reflOrder.ToString() + "_Reflection" + ".csv";

                            if (File.Exists(filePathRefl))
                            {
                                File.ReadAllLines(filePathRefl);

                                StreamReader sr = new StreamReader(filePathRefl);
                                string s = sr.ReadLine();
                                // The first ReadLine skips the header row. Rows with six or
                                // fewer columns are ignored.
                                while ((s = sr.ReadLine()) != null)
                                {
                                    string[] splitLine = s.Split(',');


                                    if (splitLine.Length > 6)
                                    {
                                        string surfaceID = splitLine[0];
                                        string curSeg = surfaceID.Split('-')[0];
                                        string curFlow = splitLine[1];
                                        float curNDegree = float.Parse(splitLine[3]);
                                        // Column 5 is added straight onto each octave level as the
                                        // path's dB correction and is also printed in the Dist.
                                        // column.
                                        float curNLength = float.Parse(splitLine[5]);

                                        
                                        int segIndex = SegID.IndexOf(curSeg);


                                        // The row's ID must be a source ID from Sources.csv, or
                                        // the lookup throws. The flow must match a worksheet name,
                                        // or IndexOf gives -1 and the list index throws.
                                        double surfaceCoeff = surfaceCorr[surfaceID];
                                        double curSWLSource = ListSWLSource[FlowIDList.IndexOf(curFlow)];

                                        List<double> curSWLFlow = ListSWLOctave[FlowIDList.IndexOf(curFlow)];

                                        double SPLTotal = 0;


                                        string temp = "";
                                        string temp2 = "";
                                        string temp3 = "";

                                        
                                        for (int i = 0; i < 8; i++)
                                        {
                                            double Attn = 0;

                                            // Unweighted band level = band sound power + path
                                            // correction + surface correction + 3; the 3 dB
                                            // appears under Ground in the breakdown.
                                            SPL[i] = curSWLFlow[i] + curNLength + Attn + surfaceCoeff + 3;


                                            double SPLWeighted = curSWLFlow[i] + curAWeight[i] + curNLength + Attn + surfaceCoeff + 3;

                                            // Summing 10^(L/10) over the bands gives the path's
                                            // A-weighted energy; e.g. bands at 50 and 53 dB(A)
                                            // give 10^5 + 2×10^5 ≈ 3×10^5, about 54.8 dB(A).
                                            SPLTotal = SPLTotal + Math.Pow(10, (SPLWeighted / 10));

                                            // An order-n reflection feeds only the totals for
                                            // order n and above, so order 1 reaches all three
                                            // entries and order 3 only the last.
                                            if (reflOrder == 1)
                                            {
                                                SPLUpToOrder[0] = SPLUpToOrder[0] + Math.Pow(10, (SPLWeighted / 10));
                                            }

                                            if (reflOrder == 1 || reflOrder ==2)
                                            {
                                                SPLUpToOrder[1] = SPLUpToOrder[1] + Math.Pow(10, (SPLWeighted / 10));
                                            }

                                            SPLUpToOrder[2] = SPLUpToOrder[2] + Math.Pow(10, (SPLWeighted / 10));

                                            // Write Reflection Output
                                            temp2 = temp2 + "," + Math.Round(SPL[i], 1);
                                            temp3 = temp3 + "," + Math.Round(ListSWLOctave[FlowIDList.IndexOf(curFlow)][i], 1);

                                        }

                                        double SPLEachPath = Math.Log10(SPLTotal) * 10;
                                        // Row layout follows the breakdown header: ID, flow, road
                                        // type, eight SWLs, path label, path correction, surface,
                                        // ground, eight zero diffraction corrections, eight band
                                        // levels and the A-weighted path total. temp stays empty
                                        // here.
                                        string outTemp = surfaceID +  "," + curFlow + ","
                                        + roadType[surfaceID] + temp3 + "," + reflOrder.ToString() + " Refl," + Math.Round(curNLength, 1) + "," + surfaceCoeff.ToString("0.0") +
                                        ",3,0,0,0,0,0,0,0,0" + temp + temp2 + "," + Math.Round(SPLEachPath, 1);


                                        ReflectionOutput.Add(outTemp);
                                    }

                                    
                                }

                                sr.Close();
                            }
                        }

                        //#####Process Diffraction Results#####

                        double[] diffrCorr = new double[8];

                        string[] fileList = Directory.GetFiles(folderDiffract, RootRecID_all[curRootRec]);
                        // A receiver without a diffraction file has no screened paths, so every
                        // source reaches it directly.
                        string filePath = folderDiffract + @"\" + curRecID + "_Diffraction.csv";

                        // Diffraction inputs sit directly in the diffraction folder, not in
                        // per-root subfolders.
                        if (File.Exists(filePath))
                        {
                        File.ReadAllLines(filePath);

                        StreamReader sr2 = new StreamReader(filePath);
                        string s2 = sr2.ReadLine();
                        while ((s2 = sr2.ReadLine()) != null)
                        {
                            // Diffraction rows have no column-count check. Column 6 is a level
                            // correction and columns 7 to 14 hold the eight per-band diffraction
                            // corrections, so a shorter row throws.
                            string[] splitLine = s2.Split(',');
                            string surfaceID = splitLine[0];
                            string curFlow = splitLine[1];
                            float curLength = float.Parse(splitLine[3]);
                            float Attn = float.Parse(splitLine[6]);

                            List<double> curSWLFlow = ListSWLOctave[FlowIDList.IndexOf(curFlow)];
                            int segIndex = SegID.IndexOf(surfaceID);
                            double surfaceCoeff = surfaceCorr[surfaceID];
                            double curSWLSource = ListSWLSource[FlowIDList.IndexOf(curFlow)];

                            double SPLTotal = 0;

                            string temp = "";
                            string temp2 = "";
                            string temp3 = "";
                            string temp4 = "";

                            for (int i = 0; i < 8; i++)
                            {
                                // The correction is parsed as float before being widened to
                                // double. The raw text of the same column is copied to the
                                // breakdown through temp.
                                diffrCorr[i] = float.Parse(splitLine[i + 7]);
                                double Aperature = 0;
                                SPL[i] = curSWLFlow[i] + diffrCorr[i] + Attn + Aperature + surfaceCoeff + 3;
                                double SPLDiffW = curSWLFlow[i] + curAWeight[i] + diffrCorr[i] + Attn + Aperature + surfaceCoeff + 3;

                                SPLTotal = SPLTotal + Math.Pow(10, SPLDiffW / 10);

                                for (int j = 0; j < 3; j++)
                                {
                                    // Diffracted energy goes into every order total, so each total
                                    // includes the same diffraction and direct sound.
                                    SPLUpToOrder[j] = SPLUpToOrder[j] + Math.Pow(10, SPLDiffW / 10);
                                }

                                // Write Diffraction Output
                                temp = temp + "," + s2.Split(',')[i + 7];
                                temp2 = temp2 + "," + Math.Round(SPL[i], 1);
                                temp3 = temp3 + "," + Math.Round(ListSWLOctave[FlowIDList.IndexOf(curFlow)][i], 1);

                                // Any source with a diffraction row is recorded so that the
                                // direct-sound loop leaves it out, and its energy is not counted
                                // both screened and unscreened.
                                if (!DiffractedSourceID.Contains(surfaceID))
                                {
                                    DiffractedSourceID.Add(surfaceID);
                                }
                            }

                            double SPLEachPath = Math.Log10(SPLTotal) * 10;
                            // Same layout as reflection rows, with the diffraction attenuation in
                            // the Dist. column and the input's own correction text in the
                            // diffraction columns; temp4 stays empty.
                            string outTemp = surfaceID + ","
                             + curFlow + "," + roadType[surfaceID] + temp3 + ",Diffract," + Math.Round(Attn,1) + "," + surfaceCoeff.ToString("0.0") +
                             ",3" + temp + temp4 + temp2 + "," + Math.Round(SPLEachPath, 1);

                            DiffractionOutput.Add(outTemp);
                        }
                        sr2.Close();
                        }

                        //#####Direct Sound#####

                        for (int sourceRelative = 0; sourceRelative < sourceID.Length; sourceRelative++)
                        {
                            // Every source without a diffraction row gets a direct path to this
                            // receiver, whether or not it also has reflections.
                            string curSeg = sourceID[sourceRelative];
                            double[] SPLWeighted = new double[8];

                            if (!DiffractedSourceID.Contains(curSeg))
                            {
                                string curFlow = flowID[sourceRelative];
                                List<double> curSWLFlow = ListSWLOctave[FlowIDList.IndexOf(curFlow)];
                                double curSWLSource = ListSWLSource[FlowIDList.IndexOf(curFlow)];


                                double[] tempSource = new double[3] { sourceCoor[sourceRelative, 0], sourceCoor[sourceRelative, 1], sourceCoor[sourceRelative, 2] };
                                double surfaceCoeff = surfaceCorr[curSeg];

                                // Straight-line distance between source and receiver, in the input
                                // coordinate units.
                                double receiverEBN = Math.Sqrt(Math.Pow(tempSource[0] - receiverCoor[recIndex, 0], 2) + Math.Pow(tempSource[1] - receiverCoor[recIndex, 1], 2) + Math.Pow(tempSource[2] - receiverCoor[recIndex, 2], 2));
                                // Point-source spreading, -20·log10(d) - 11; e.g. d = 10 gives -20
                                // - 11 = -31 dB and d = 100 gives -51 dB. A zero distance makes
                                // Log10 return negative infinity, so the correction becomes
                                // positive infinity.
                                double receiverCorr_m = -20 * Math.Log10(receiverEBN) - 11;


                                double SPLTotal = 0;

                                string temp = "";
                                string temp2 = "";
                                string temp3 = "";

                               

                                for (int i = 0; i < 8; i++)
                                {
                                    double Attn = 0;

                                    // Same band formula as for reflections, with the spreading
                                    // correction in place of the correction read from the input.
                                    SPL[i] = curSWLFlow[i] + receiverCorr_m + Attn + surfaceCoeff + 3;
                                    SPLWeighted[i] = curSWLFlow[i] + curAWeight[i] + receiverCorr_m + Attn + surfaceCoeff + 3;

                                    SPLTotal = SPLTotal + Math.Pow(10, SPLWeighted[i] / 10);

                                    for (int j = 0; j < 3; j++)
                                    {
                                        SPLUpToOrder[j] = SPLUpToOrder[j] + Math.Pow(10, SPLWeighted[i] / 10);
                                    }

                                    temp3 = temp3 + "," + Math.Round(ListSWLOctave[FlowIDList.IndexOf(curFlow)][i], 1);
                                    temp2 = temp2 + "," + Math.Round(SPL[i], 1);
                                }

                                double SPLEachPath = Math.Log10(SPLTotal) * 10;


                                string outTemp = sourceID[sourceRelative] + "," + curFlow + ","
                                            + roadType[sourceID[sourceRelative]] + temp3 + ",Direct," + Math.Round(receiverCorr_m, 1) + "," + surfaceCoeff.ToString("0.0") +
                                            ",3,0,0,0,0,0,0,0,0" + temp + temp2 + "," + Math.Round(SPLEachPath, 1);

                                // Direct rows go straight to the breakdown, ahead of the buffered
                                // rows.
                                outputBreakdown.WriteLine(outTemp);
                            }
                        }

                        //Write out breakdown per receiver
                        for (int reflLine = 0; reflLine < ReflectionOutput.Count; reflLine++)
                        {
                            outputBreakdown.WriteLine(ReflectionOutput[reflLine]);
                        }

                        for (int diffLine = 0; diffLine < DiffractionOutput.Count; diffLine++)
                        {
                            outputBreakdown.WriteLine(DiffractionOutput[diffLine]);
                        }

                        //Cumulative Sound Calculations

                        double[] SPLsOverall = new double[3];
                        double[] SPLsOverallWeighted = new double[3];
                        
                        // Each cumulative total is converted back to dB and rounded to one
                        // decimal, away from zero; e.g. 10^6 gives 60.0. With no energy at all,
                        // the level stays -99.
                        for (int overallCal = 0; overallCal < 3; overallCal++)
                    {
                        SPLsOverall[overallCal] = -99;
                        SPLsOverallWeighted[overallCal] = -99;
                        if (SPLUpToOrder[overallCal]>0)
                        {
                            SPLsOverall[overallCal] = Math.Log10(SPLUpToOrder[overallCal]) * 10;
                            SPLsOverall[overallCal] = Math.Round(SPLsOverall[overallCal], 1, MidpointRounding.AwayFromZero);
                            // A derived value (L - 1.7) / 0.94 is also kept, e.g. 60.0 gives about
                            // 62.0; the summary row uses only SPLsOverall.
                            SPLsOverallWeighted[overallCal] = (SPLsOverall[overallCal] - 1.7) / 0.94;
                        }

                        else
                        {
                            SPLsOverall[overallCal] = -99;
                            SPLsOverallWeighted[overallCal] = -99;
                        }
                    }

                     
                    // The criterion depends on receiver use, matched exactly and case-sensitively:
                    // 70 for Domestic or Office, 65 for Education or Worship, and 55 for anything
                    // else, including an empty use.
                    int SPLRecCriteria = 0;
                    if (receiverUse[recIndex] == "Domestic" || receiverUse[recIndex] == "Office")
                    {
                        SPLRecCriteria = 70;
                    }
                    else if (receiverUse[recIndex] == "Education" || receiverUse[recIndex] == "Worship")
                    {
                        SPLRecCriteria = 65;
                    }
                    else
                    {
                        SPLRecCriteria = 55;
                    }

                    // Exceedance uses the all-orders level with a 0.4 dB allowance and never drops
                    // below zero; e.g. 70.5 against a criterion of 70 gives 0.1, while 70.3 gives
                    // 0.
                    double SPLExceed = Math.Max(0, SPLsOverall[2] - SPLRecCriteria - 0.4);

                    // The mitigated columns repeat the unmitigated values, with mitigation type
                    // and configuration set to None. The last two columns round to whole dB away
                    // from zero, so 62.5 becomes 63.
                    string curOutputResult = receiverID[recIndex] + "," + receiverCoor[recIndex, 0].ToString() + "," + receiverCoor[recIndex, 1].ToString() + "," +
                        receiverCoor[recIndex, 2].ToString() + "," + recFloorLv[recIndex].ToString() + "," +
                        receiverUse[recIndex] + "," + SPLRecCriteria.ToString() + "," + Math.Round(SPLsOverall[2], 1) + "," +
                        Math.Round(SPLExceed, 1) + ",None,None," + Math.Round(SPLsOverall[2], 1) + "," + Math.Round(SPLExceed, 1) + "," + 
                        Math.Round(SPLsOverall[2], 0, MidpointRounding.AwayFromZero) + "," + Math.Round(SPLsOverall[2], 0, MidpointRounding.AwayFromZero);

                    outputResult.Add(curOutputResult);

                    // Each receiver's breakdown is flushed and closed inside its own iteration.
                    outputBreakdown.Flush();
                    outputBreakdown.Close();

                    }

                    // Dictionary is not thread-safe, so adds from parallel iterations are
                    // serialised. Root IDs are distinct, so Add never meets a duplicate key.
                    lock (cumOutput)
                    {
                        cumOutput.Add(curRoot, outputResult);
                    }
                });


                // Rows are written in RootRecID_all order, and receivers within a group in file
                // order, so the summary order does not depend on which iteration finished first.
                for (int curRoot = 0; curRoot < RootRecID_all.Count; curRoot++)
                {
                    string curRootID = RootRecID_all[curRoot];
                    List<string> printLines = cumOutput[curRootID];
                    for (int printCurLine = 0; printCurLine < printLines.Count; printCurLine++)
                    {
                        outputSummary.WriteLine(printLines[printCurLine]);
                    }
                }

                    outputSummary.Flush();
                    outputSummary.Close();

                    //Move Files Post-Cleanup
                    for (int curRoot = 0; curRoot < RootRecID_all.Count; curRoot++)
                    {
                        // A root group without reflections has no folder to empty.
                        if (!Directory.Exists(folderReflect + @"\" + RootRecID_all[curRoot])) continue;
                        // Every file in the root's reflection subfolder is moved up into the
                        // reflection folder itself.
                        string[] inPutFilesCurRoot =  Directory.GetFiles(folderReflect + @"\" + RootRecID_all[curRoot]);
                        for (int curFile = 0; curFile < inPutFilesCurRoot.Length; curFile++)
                        {
                            // The file name is taken after the last backslash or slash in the
                            // returned path.
                            string[] tempSplitter = inPutFilesCurRoot[curFile].Split(@"\/".ToCharArray());
                            string fileID = tempSplitter[tempSplitter.Length - 1];

                            if (File.Exists(folderReflect + @"\" + fileID))
                            {
                                File.Delete(folderReflect + @"\" + fileID);    //Prevent Error When File Already Exists at Destincation
                            }

                            File.Move(inPutFilesCurRoot[curFile], folderReflect + @"\" + fileID);
                        }

                        // Without the recursive flag, Directory.Delete removes only an empty
                        // folder, so it would throw if a subfolder remained inside.
                        Directory.Delete(folderReflect + @"\" + RootRecID_all[curRoot]);
                    }

                }

                // The elapsed time covers folder setup, input reading, the Excel step, the
                // parallel calculation and the cleanup. A TimeSpan prints as hours, minutes and
                // seconds.
                grandTotal.Stop();
                ts = grandTotal.Elapsed;

            Console.WriteLine("Run Time Total: " + ts + " s");
        }
    }
}
