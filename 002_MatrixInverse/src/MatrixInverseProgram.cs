/*
 * Reads source, receiver and barrier tables from a Diffraction_Input-Output folder, then turns
 * each numbered output_N.csv path file in that folder into per-receiver CSV files of path lengths
 * and eight band corrections. Main parses the three input tables into dictionaries keyed by ID
 * (barriers by row index), and the parallel tasks only read them. Each Parallel.For task copies
 * its path file into a subfolder of its own and scans it once to find where each receiver's rows
 * begin. It then reads the file again, computes each row's direct distance, detour path, path
 * difference and clamped corrections, and moves all CSV files from the subfolder back into the
 * model folder. DotProduct, CrossProduct and Sign are standalone 3-vector and scalar helpers.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace MatrixInverse
{
    class MatrixInverseProgram
    {

        /// <summary>
        /// Uses only the first three elements of each array; shorter arrays throw
        /// IndexOutOfRangeException and extra elements are ignored.
        /// </summary>
        public static double DotProduct(double[] point1, double[] point2)
        {
            return point1[0] * point2[0] + point1[1] * point2[1] + point1[2] * point2[2];
        }


        /// <summary>
        /// Returns a new 3-element array by the component rule for the cross product; e.g. (1,0,0)
        /// and (0,1,0) give (0,0,1). Only indices 0 to 2 are read.
        /// </summary>
        public static double[] CrossProduct(double[] point1, double[] point2)
        {
            double[] crossProduct = new double[3];
            crossProduct[0] = point1[1] * point2[2] - point1[2] * point2[1];
            crossProduct[1] = point1[2] * point2[0] - point1[0] * point2[2];
            crossProduct[2] = point1[0] * point2[1] - point1[1] * point2[0];

            return crossProduct;
        }

        /// <summary>
        /// Returns 0 for zero and otherwise the value divided by its magnitude, so -4.2 gives -1
        /// and 7 gives 1.
        /// </summary>
        public static double Sign(double value)
        {
            double signValue;
            if (value == 0)
                signValue = 0;
            else
                signValue = value / Math.Abs(value);
            return signValue;
        }

        static void Main(string[] args)
        {
            string username = Environment.UserName; // Getting username

            // Numbers are read and written with '.' as the decimal separator, on every thread, whatever
            // the machine's culture, so that the comma stays the CSV files' column separator.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            string barFile, sourcesFile, receiversFile;
            TimeSpan elapsedTime; // Time taken by program

            Stopwatch stopWatch = new Stopwatch(); // To calculate elapsed time
            Stopwatch stopWatch2 = new Stopwatch(); // To calculate elapsed time


            string modelFolder;
            // The folder is created when absent, so a fresh path gets an empty folder and the run
            // then stops at the missing-input check below. All paths here are joined with
            // backslashes.
            modelFolder = (args.Length != 0 ? args[0] : Directory.GetCurrentDirectory()) + @"\Diffraction_Input-Output"; // if argument exists
            if (!Directory.Exists(modelFolder))
                Directory.CreateDirectory(modelFolder);


            stopWatch.Start();
            stopWatch2.Start();


            barFile = modelFolder + @"\Barriers.csv"; // Barriers geometry 3d file
            sourcesFile = modelFolder + @"\Sources.csv"; // Sources coordinates file
            receiversFile = modelFolder + @"\Receivers.csv";


            // Checking whether the input files exist
            if (!(File.Exists(sourcesFile) && File.Exists(barFile)) || !File.Exists(receiversFile))
            {
                Console.WriteLine("Input missing. Please Check.");
            }
            else
            {

                string[] barrier3DCoOrd = File.ReadAllLines(barFile); // Reading all lines of the 3D geometry file
                string[] sources2DCoOrd = File.ReadAllLines(sourcesFile); // Reading all lines of the sources file
                string[] receivers2DCoOrd = File.ReadAllLines(receiversFile); // Reading all lines of the receivers file


                List<string> allFlowgroups = new List<string>(); // Storing all FlowgroupIDs

                // Each file's first line is a header, so the counts leave it out and data row k is
                // read from index k + 1. An empty file gives -1, and the array allocations below
                // then throw.
                int totalSources = sources2DCoOrd.Length - 1;
                int totalBarriers = barrier3DCoOrd.Length - 1;
                int totalReceivers = receivers2DCoOrd.Length - 1;

                double[,] sourcesXYZ = new double[totalSources, 3];

                double[,] receiversXYZ = new double[totalReceivers, 3];

                string[] sourceID = new string[totalSources];
                string[] barrierID = new string[totalBarriers];
                // Lookups by ID; Add throws ArgumentException when a source or receiver ID repeats
                // in its file.
                Dictionary<string, double[]> sourceXYZ = new Dictionary<string, double[]>();
                Dictionary<int, double[]> barrierXYZ = new Dictionary<int, double[]>();
                Dictionary<string, double[]> receiverXYZ = new Dictionary<string, double[]>();
                Dictionary<string, string> sourceFlowID = new Dictionary<string, string>();
                Dictionary<string, double> barHeightSource = new Dictionary<string, double>();
                Dictionary<int, string> EleBar = new Dictionary<int, string>();

                string[] floID = new string[totalSources]; // flowIDs corresponding to sources
                double[] sourceHgtArray = new double[totalSources]; // Heights of sources

                string[] receiverID = new string[totalReceivers]; // receiverIDs corresponding to receivers

                List<int> startRowFile2 = new List<int>();
                List<string> eleBar = new List<string>();

                // Reading all the sources coordinates as a dictionary
                int srcCounter = 0;
                for (int curSrcNum = 0; curSrcNum < totalSources; curSrcNum++)
                {
                    // Source columns are 0 ID, 1 flow ID and 2 to 4 x, y, z, parsed with the
                    // invariant culture set above.
                    string[] sources2DCoOrdSplit = sources2DCoOrd[curSrcNum + 1].Split(','); // Splitting the fields into array, based on ','
                    sourceID[curSrcNum] = sources2DCoOrdSplit[0];
                    floID[curSrcNum] = sources2DCoOrdSplit[1];
                    sourceFlowID.Add(sources2DCoOrdSplit[0], sources2DCoOrdSplit[1]);
                    srcCounter++;
                    double[] SourceXYZ = new double[3];
                    for (int i = 0; i < 3; i++)
                    {
                        SourceXYZ[i] = double.Parse(sources2DCoOrdSplit[i + 2]);
                    }
                    sourceXYZ.Add(sources2DCoOrdSplit[0], SourceXYZ);
                }


                // Reading all the receiver coordinates as a dictionary
                for (int curRecNum = 0; curRecNum < totalReceivers; curRecNum++)
                {
                    // Receiver columns are 0 ID and 1 to 3 x, y, z.
                    string[] receivers2DCoOrdSplit = receivers2DCoOrd[curRecNum + 1].Split(','); // Splitting the fields into array, based on ','
                    receiverID[curRecNum] = receivers2DCoOrdSplit[0];
                    double[] RecXYZ = new double[3];
                    for (int i = 0; i < 3; i++)
                    {
                        RecXYZ[i] = double.Parse(receivers2DCoOrdSplit[i + 1]);
                    }
                    receiverXYZ.Add(receivers2DCoOrdSplit[0], RecXYZ);
                }



                for (int curBarNum = 0; curBarNum < totalBarriers; curBarNum++)
                {
                    // Barrier columns are 0 ID, 2 to 13 twelve coordinates and 16 a flag compared
                    // with "No" later; column 1 is not read. Barriers are keyed by row index,
                    // which Array.IndexOf on barrierID maps back from an ID.
                    string[] barrierCoOrdSplit = barrier3DCoOrd[curBarNum + 1].Split(','); // Splitting the fields into array, based on ','
                    barrierID[curBarNum] = barrierCoOrdSplit[0];
                    double[] barXYZ = new double[12];
                    for (int i = 0; i < 12; i++)
                    {
                        barXYZ[i] = double.Parse(barrierCoOrdSplit[i + 2]);
                    }
                    barrierXYZ.Add(curBarNum, barXYZ);
                    EleBar.Add(curBarNum, barrierCoOrdSplit[16]);
                }

                // Select all output files in the input-output folder
                string[] files = Directory.GetFiles(modelFolder, "output*.csv");
                // Only the count of matched files is used: task curFile works on
                // output_<curFile>.csv, so the path files are expected to be numbered 0 to Count -
                // 1. Each task has its own subfolder, reader and lists.
                Parallel.For(0, files.Length, curFile =>
                {
                    string workDir = modelFolder + @"\" + curFile.ToString();

                    Directory.CreateDirectory(workDir);

                    // File.Copy without overwrite throws if the subfolder already holds this file,
                    // for example one left by an earlier run that stopped before cleanup.
                    File.Copy(modelFolder + @"\output_" + curFile.ToString() + ".csv", workDir + @"\output_" + curFile.ToString() + ".csv");

                    StreamReader reader = new StreamReader(workDir + @"\output_" + curFile.ToString() + ".csv");
                    List<int> lineNums = new List<int>();
                    List<string> FileReceiverIDs = new List<string>();
                    // fileNo counts data rows from 1; after the loop it is one past the last row.
                    int fileNo = 1;
                    List<List<string[]>> flowGroups = new List<List<string[]>>();
                    List<string[]> trialFlows = new List<string[]>();

                    // Skips the header line.
                    reader.ReadLine();
                    string line;
                    int localFile = 1;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string[] rows = line.Split(',');

                        // Only the first row of each receiver ID is recorded, in order of first
                        // appearance.
                        if (!(FileReceiverIDs.Contains(rows[1])))
                        {
                            lineNums.Add(fileNo);
                            FileReceiverIDs.Add(rows[1]);
                        }
                        fileNo++;
                    }

                    // The sentinel after the last row makes lineNums[curFileRec + 1] valid for the
                    // final receiver ID.
                    lineNums.Add(fileNo);

                    reader.Close();


                    // The file is reopened so the second pass starts again from the first data
                    // row.
                    reader = new StreamReader(workDir + @"\output_" + curFile.ToString() + ".csv");
                    reader.ReadLine();

                    localFile = 1;
                    // One result file is written per receiver ID, holding that receiver's block of
                    // rows.
                    for (int curFileRec = 0; curFileRec < FileReceiverIDs.Count; curFileRec++)
                    {
                        // Result files are named by receiver ID. Two tasks writing the same receiver
                        // ID would overwrite each other's result when moving it into modelFolder.
                        StreamWriter writer = new StreamWriter(workDir + @"\" + FileReceiverIDs[curFileRec] + "_Diffraction.csv");

                        writer.WriteLine("SourceID,Flow ID, ReceiverID,DirectDist,DiffractDi,PathDiff,DistAttune,Corr63Hz,Corr125Hz,Corr250Hz,Corr500Hz,Corr1000Hz,Corr2000Hz,Corr4000Hz,Corr8000Hz");
                        // lineNums holds each receiver ID's first data row, counted from 1 after
                        // the header. The rows are assumed to be grouped by receiver ID, since the
                        // reader reads them in order.
                        for (int curRow = lineNums[curFileRec]; curRow < lineNums[curFileRec + 1]; curRow++)
                        {
                            double[] corrections = new double[8];
                            line = reader.ReadLine();
                            string[] row = line.Split(',');
                            // Rows with seven or fewer fields are read but give no output, which
                            // keeps the reader in step with lineNums.
                            if (row.Length > 7)
                            {
                                string sourceName = row[0];

                                string receiverName = row[1];


                                // After the source name, the receiver name and a flag in column 2,
                                // the row holds groups of four: a barrier name and that point's x,
                                // y, z, starting at column 3. E.g. 15 fields give (15 - 3) / 4 = 3
                                // groups, at columns 3 to 6, 7 to 10 and 11 to 14.
                                int totalBarriersLine = ((row.Length - 3) / 4);

                                double[] j1 = new double[3];
                                double[] j2 = new double[3];
                                double[] j3 = new double[3];

                                int startCol = 4;
                                // endCol points at the x of the last group, so it spans the last
                                // three columns.
                                int endCol = row.Length - 3;
                                int sIndex = Array.IndexOf(sourceID, sourceName);

                                int rIndex = Array.IndexOf(receiverID, receiverName);
                                // When the first point equals the source exactly, it is not
                                // counted as a barrier point: the count drops by one and the first
                                // path point moves to the next group's x in column 8.
                                if (sourceXYZ[sourceName][0] == double.Parse(row[4]) && sourceXYZ[sourceName][1] == double.Parse(row[5]) && sourceXYZ[sourceName][2] == double.Parse(row[6]))
                                {
                                    totalBarriersLine--;
                                    startCol = 8;
                                }

                                // Likewise a last point equal to the receiver is dropped, and
                                // endCol moves back one group.
                                if (receiverXYZ[receiverName][0] == double.Parse(row[endCol]) && receiverXYZ[receiverName][1] == double.Parse(row[endCol + 1]) && receiverXYZ[receiverName][2] == double.Parse(row[endCol + 2]))
                                {
                                    totalBarriersLine--;
                                    endCol = endCol - 4;
                                }

                                double distAttuneBarHgt = 0.0;
                                double pathDiff;
                                double dirDist;
                                double sourcereceiverPath;
                                double source2keyPath;
                                double key2recPath;
                                double barrier2barrierDiff;
                                double speedOfSound = 331 * Math.Sqrt(1.0915750915747562);
                                // Each pass overwrites distAttuneBarHgt, so the last listed
                                // barrier decides it. It is 3 when that barrier's flag is "No" and
                                // the first path point's z equals the barrier's sixth coordinate,
                                // else 0. A barrier name absent from Barriers.csv gives index -1,
                                // and EleBar then throws.
                                for (int i = 0; i < totalBarriersLine; i++)
                                {
                                    string barrierName = row[startCol - 1 + (4 * i)];
                                    int curBarrier = Array.IndexOf(barrierID, barrierName);
                                    if (EleBar[curBarrier].Trim() == "No" && double.Parse(row[startCol + 2]) == barrierXYZ[curBarrier][5])
                                    {
                                        distAttuneBarHgt = 3.0;
                                    }
                                    else
                                    {
                                        distAttuneBarHgt = 0.0;
                                    }
                                }

                                // j1 is the first and j3 the last path point; with a single point
                                // they are the same.
                                for (int j = 0; j < 3; j++)
                                {
                                    j1[j] = double.Parse(row[startCol + j]);
                                    j3[j] = double.Parse(row[endCol + j]);
                                }
                                dirDist = Math.Sqrt(Math.Pow((sourceXYZ[sourceName][0] - receiverXYZ[receiverName][0]), 2) + Math.Pow((sourceXYZ[sourceName][1] - receiverXYZ[receiverName][1]), 2) + Math.Pow((sourceXYZ[sourceName][2] - receiverXYZ[receiverName][2]), 2));

                                pathDiff = 0.0;

                                // Legs from the source to the first path point and from the last
                                // path point to the receiver.
                                source2keyPath = Math.Sqrt(Math.Pow((sourceXYZ[sourceName][0] - j1[0]), 2) + Math.Pow((sourceXYZ[sourceName][1] - j1[1]), 2) + Math.Pow((sourceXYZ[sourceName][2] - j1[2]), 2));
                                key2recPath = Math.Sqrt(Math.Pow((receiverXYZ[receiverName][0] - j3[0]), 2) + Math.Pow((receiverXYZ[receiverName][1] - j3[1]), 2) + Math.Pow((receiverXYZ[receiverName][2] - j3[2]), 2));
                                barrier2barrierDiff = 0.0;
                                if (totalBarriersLine > 1)
                                {
                                    // Adds the straight lengths between consecutive path points,
                                    // one group of four columns at a time from startCol.
                                    for (int curBar = 1; curBar < totalBarriersLine; curBar++)
                                    {
                                        int curCol = startCol + curBar * 4;
                                        int prevCol = startCol + (curBar - 1) * 4;
                                        barrier2barrierDiff += Math.Sqrt(Math.Pow((double.Parse(row[curCol]) - double.Parse(row[prevCol])), 2) + Math.Pow((double.Parse(row[curCol + 1]) - double.Parse(row[prevCol + 1])), 2) + Math.Pow((double.Parse(row[curCol + 2]) - double.Parse(row[prevCol + 2])), 2));
                                    }
                                }

                                // E.g. source (0,0,0), receiver (10,0,0) and one point (5,0,5):
                                // each leg is √50 ≈ 7.071, so the path is 14.142, the direct
                                // distance 10 and pathDiff 4.142.
                                sourcereceiverPath = source2keyPath + key2recPath + barrier2barrierDiff;

                                pathDiff = sourcereceiverPath - dirDist;

                                for (int i = 0; i < 8; i++)
                                {
                                    // For i = 0 to 7 the divisor runs 63, 125, 250 and on to 8000
                                    // (Ceiling turns 62.5 into 63), matching the Corr columns of
                                    // the header.
                                    double waveLength = speedOfSound / Math.Ceiling(62.5 * Math.Pow(2, i));

                                    double dirCor;
                                    bool noBarrier = false;
                                    // The factor 10^(-√(a·b·d / (2·pathDiff)) / 2000) is used only
                                    // for a positive path difference, a direct distance of at
                                    // least 100 and a row flag of "No"; otherwise it is 1.
                                    if (pathDiff > 0 && dirDist >= 100 && row[2] == "No")
                                    {
                                        dirCor = Math.Pow(10, (Math.Sqrt(source2keyPath * key2recPath * dirDist / (2 * pathDiff)) * -1.0 / 2000));
                                    }
                                    else
                                        dirCor = 1.0;

                                    double varAttCorr;
                                    // For several points, with x = 5·waveLength /
                                    // barrier2barrierDiff, the factor is (x² + 1) / (x² + 1/3). It
                                    // moves from 3 for small x toward 1 for large x; e.g. x = 1
                                    // gives 2 / 1.333 = 1.5. A single point, or zero spacing, uses
                                    // 1.
                                    if (totalBarriersLine == 1 || barrier2barrierDiff == 0)
                                    {
                                        varAttCorr = 1;
                                    }
                                    else
                                    {
                                        varAttCorr = (Math.Pow((waveLength / barrier2barrierDiff * 5.0), 2) + 1) / (Math.Pow((waveLength / barrier2barrierDiff * 5.0), 2) + 0.333333333333333333333);
                                    }
                                    // Below a path difference of 1, a negative term (from a
                                    // negative pathDiff) gives 0 instead of the logarithm; from 1
                                    // upward the formula always applies. pathDiff is rounded to 3
                                    // places inside the formula but not in the sign test; pathDiff
                                    // 0 gives -10·log10(3) ≈ -4.77.
                                    if (pathDiff < 1)
                                    {
                                        if ((20.0 / waveLength * varAttCorr * pathDiff * dirCor) >= 0)
                                            corrections[i] = -10.0 * Math.Log10(3.0 + 20.0 / waveLength * varAttCorr * Math.Round(pathDiff, 3) * dirCor);
                                        else
                                            corrections[i] = 0;
                                    }
                                    else
                                        corrections[i] = -10.0 * Math.Log10(3.0 + 20.0 / waveLength * varAttCorr * Math.Round(pathDiff, 3) * dirCor);

                                    // The barrier-height term is subtracted before clamping.
                                    // Results above 0 become 0, and the floor is -20 for one path
                                    // point and -25 for several; with no point left, no floor
                                    // applies.
                                    corrections[i] = corrections[i] - distAttuneBarHgt;
                                    if (corrections[i] > 0)
                                        corrections[i] = 0;
                                    if (corrections[i] < -20 && totalBarriersLine == 1)
                                        corrections[i] = -20;
                                    if (corrections[i] < -25 && totalBarriersLine > 1)
                                        corrections[i] = -25;
                                }
                                // E.g. a dirDist of 100 gives -20·2 - 11 = -51.0; this value is
                                // the same for all bands.
                                double distAttCorr = Math.Round(-20.0 * Math.Log10(dirDist) - 11, 1);

                                // Fields follow the header order. sourceFlowID throws if the
                                // source name is not in Sources.csv, and numbers print with '.'
                                // from the invariant culture.
                                string row_out = sourceName + "," + sourceFlowID[sourceName] + "," + receiverName + "," + Math.Round(dirDist, 3).ToString() + "," + Math.Round(sourcereceiverPath, 3).ToString() + "," + Math.Round(pathDiff, 3).ToString() + "," + distAttCorr.ToString();
                                for (int i = 0; i < 8; i++)
                                    row_out = row_out + "," + Math.Round(corrections[i], 1).ToString();
                                writer.WriteLine(row_out);
                            }
                        }
                        writer.Flush();
                        writer.Close();
                    }

                    reader.Close();
                    lineNums.Add(fileNo);

                    // Moves every CSV in the subfolder into the model folder, both the
                    // per-receiver results and the copied path file, first deleting any file there
                    // with the same name. The copy therefore takes the original's place.
                    string[] workFiles = Directory.GetFiles(workDir, "*.csv");

                    foreach (string curFile2 in workFiles)
                    {
                        string[] filePathSplit = curFile2.Split('\\', '/');
                        if (File.Exists(modelFolder + @"\" + filePathSplit[filePathSplit.Length - 1]))
                            File.Delete(modelFolder + @"\" + filePathSplit[filePathSplit.Length - 1]);
                        File.Move(curFile2, modelFolder + @"\" + filePathSplit[filePathSplit.Length - 1]);
                    }

                    // Directory.Delete without recursion needs the folder to be empty, which holds
                    // once all of its CSV files have been moved.
                    Directory.Delete(workDir);
                });
            }

            // Parallel.For returns only after all tasks finish, so the elapsed time covers every
            // file.
            stopWatch2.Stop();
            // Get the elapsed time as a TimeSpan value.
            elapsedTime = stopWatch2.Elapsed;
        }
    }
}
