/*
 * Follows one device's data type in today's log and hands out only the points newer than the last
 * one seen. Setup runs from both constructors after Reader is set; it confirms LastDataPoint is in
 * the file and records the byte position just past its line. GetNewData then parses from that
 * offset, keeps the later points, and advances both LastDataPoint and the offset. When the
 * position is unknown it rereads the file from the start and slices it by LastDataPointIndex. If
 * the start point is on an earlier day, every call returns an empty series.
 */
using MoreLinq.Extensions;
using SciChart.Charting.Model.DataSeries;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using static System.Collections.Specialized.BitVector32;

namespace SyviMex
{
    public class DalvoliaLogFileWatcher
    {
        public double YMultiplier { get; }
        /// <summary>
        /// Position of LastDataPoint in the full-file series. It is used only by the from-start
        /// path and is reset to 0 on a day change.
        /// </summary>
        private int LastDataPointIndex;
        public string Device { get; }
        public string DataType { get; }
        public DateTime LastDataPoint { get; private set; }
        public double LastDataPointValue { get; private set; }
        private bool IsPast { get; set; }
        private string Filename { get; set; }
        private IMinimalReader Reader { get; }
        /// <summary>
        /// Byte offset just past the line holding LastDataPoint. A value of -1 means the line was
        /// not found and sends GetNewData down its from-start path.
        /// </summary>
        private long LastDataPointByte = -1;

        public DalvoliaLogFileWatcher(string device, string dataType, DateTime lastDataPoint, double yMultiplier, IMinimalReader reader)
        {
            Device = device;
            DataType = dataType;
            LastDataPoint = lastDataPoint;
            YMultiplier = yMultiplier;
            Reader = reader;
            Setup();
        }

        public DalvoliaLogFileWatcher(string device, string dataType, DateTime lastDataPoint, double yMultiplier)
        {
            Device = device;
            DataType = dataType;
            LastDataPoint = lastDataPoint;
            YMultiplier = yMultiplier;
            // Defaults to a SylosLogFileReader; Reader must be assigned before Setup uses it.
            Reader = new SylosLogFileReader();
            Setup();
        }

        private void Setup()
        {
            // A start point on any earlier day marks the watcher as past and skips all file
            // access.
            if (LastDataPoint.Date.Ticks < DateTime.Now.Date.Ticks)
            {
                IsPast = true;
                return;
            }

            var tmp = new XyDataSeries<DateTime, double>();

            Filename = Reader.GetLogFileName(LastDataPoint, Device, DataType);

            Reader.readFile1DWithByteOffset(Filename, Device, DataType, YMultiplier, ref tmp, 0, out _);

            // If the point is absent, LastDataPointByte stays -1 and LastDataPointIndex stays 0.
            if(tmp.XValues == null || !tmp.XValues.Contains(LastDataPoint))
            {
                Trace.WriteLine("lastDataPoint not found");
                return;
            }

            bool found = false;
            int linesRead = 0;
            using (var streamReader = new System.IO.StreamReader(System.IO.File.Open(Filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite)))
            {

                while (!streamReader.EndOfStream && !found)
                {
                    try
                    {
                        var line = streamReader.ReadLine();
                        // Counted before parsing, so header, short and unparsable lines still line
                        // up with the newlines that GetByteOffsetAfterLine counts.
                        linesRead++;
                        var sp = line.Split(',');
                        if (sp.Length < 3)
                        {
                            continue;
                        }
                        var x = DateTime.Parse(sp[0], System.Globalization.CultureInfo.InvariantCulture);
                        if (x.Ticks == LastDataPoint.Ticks)
                        {
                            // The position is counted in raw bytes up to the end of the matched
                            // line, since StreamReader fills ahead in buffered blocks.
                            LastDataPointByte = GetByteOffsetAfterLine(Filename, linesRead);
                            found = true;
                        }
                    }
                    catch (Exception) { }
                }
            }
            LastDataPointIndex = tmp.XValues.IndexOf(LastDataPoint);
        }

        /// <summary>
        /// Rereads the file byte by byte up to the lineCount-th newline; for example, three lines
        /// of 20 bytes each, line ending included, give 60. If the file has fewer newlines, the end
        /// of the file is returned.
        /// </summary>
        private static long GetByteOffsetAfterLine(string filename, int lineCount)
        {
            using (var stream = System.IO.File.Open(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                int seen = 0;
                int b;
                while (seen < lineCount && (b = stream.ReadByte()) != -1)
                {
                    if (b == '\n')
                    {
                        seen++;
                    }
                }
                return stream.Position;
            }
        }

        public XyDataSeries<DateTime, double> GetNewData()
        {
            XyDataSeries<DateTime, double> tmp = new XyDataSeries<DateTime, double>();
            if (IsPast)
            {
                return tmp;
            }

            // On a day change, reading moves to today's file from byte 0. LastDataPoint is kept,
            // and the new day's points are all later, so they pass the filter.
            if (LastDataPoint.Date.Ticks != DateTime.Now.Date.Ticks)
            {
                LastDataPointByte = 0;
                LastDataPointIndex = 0;
                Filename = Reader.GetLogFileName(DateTime.Now, Device, DataType);
            }


            if (LastDataPointByte != -1)
            {
                long newByte;
                Reader.readFile1DWithByteOffset(Filename, Device, DataType, YMultiplier, ref tmp, LastDataPointByte, out newByte);
                if (tmp == null || tmp.Count == 0)
                {
                    return tmp;
                }

                var newValues = new XyDataSeries<DateTime, double>();


                List<DateTime> xVals = new List<DateTime>();
                List<double> yVals = new List<double>();

                for (int i = 0; i < tmp.XValues.Count; i++)
                {
                    // Only strictly later points are kept, so a repeated boundary point is
                    // dropped.
                    if (tmp.XValues[i] > LastDataPoint)
                    {
                        LastDataPoint = tmp.XValues[i];
                        LastDataPointValue = tmp.YValues[i];
                        xVals.Add(tmp.XValues[i]);
                        yVals.Add(tmp.YValues[i]);
                    }
                }

                newValues.Append(xVals, yVals);
                // A reported size of 0 keeps the previous offset instead of rewinding to the start
                // of the file.
                LastDataPointByte = newByte == 0 ? LastDataPointByte : newByte;
                return newValues;
            }
            else
            {
                //load all from start

                var x = new XyDataSeries<DateTime, double>();
                long ignoredSize;
                // LastDataPointByte stays -1 on this path, so each later call rereads the whole
                // file until a day change.
                Reader.readFile1DWithByteOffset(Filename, Device, DataType, YMultiplier, ref tmp, 0, out ignoredSize);

                if (tmp.Count == 0)
                {
                    return x;
                }

                DateTime[] arrayX2 = tmp.XValues.Cast<DateTime>().ToArray();
                double[] arrayY2 = tmp.YValues.Cast<double>().ToArray();

                // Starts at LastDataPointIndex and takes Length - index - 1 items; with 10 points
                // and index 4, the slice holds points 4 to 8.
                var newSetX = new ArraySegment<DateTime>(arrayX2, LastDataPointIndex, arrayX2.Length - LastDataPointIndex - 1).ToArray();
                var newSetY = new ArraySegment<double>(arrayY2, LastDataPointIndex, arrayY2.Length - LastDataPointIndex - 1).ToArray();


                List<DateTime> xVals = new List<DateTime>();
                List<double> yVals = new List<double>();
                xVals.Capacity = newSetX.Length;
                yVals.Capacity = newSetY.Length;

                for (int i = 0; i < newSetX.Length; i++)
                {
                    if (newSetX[i] > LastDataPoint)
                    {
                        LastDataPoint = newSetX[i];
                        LastDataPointValue = newSetY[i];
                        xVals.Add(newSetX[i]);
                        yVals.Add(newSetY[i]);
                    }
                }
                LastDataPointIndex = arrayX2.Length - 1;
                x.Append(xVals, yVals);

                return x;
            }
        }
    }
}
