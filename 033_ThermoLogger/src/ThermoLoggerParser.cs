/*
 * Downloads binary .DAT log files from a device over HTTP and turns them into one time series per
 * sensor name. A file holds sections, and GetSectionInfo locates each one. A section starts with a
 * run of 64 zero bytes and a 0xFFFFFFFF mark, followed by a 4-byte Unix time and tab-terminated
 * names, where the first name is the device and the rest are sensors. Then come 16 zero bytes, a
 * marker byte, and fixed-size records. ReadFileFromServer alternates GetSectionInfo and
 * AddSectionData until no next section remains. ReadDataInTimeRange merges several such files.
 */
using SciChart.Charting.Model.DataSeries;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ThermoLogger
{
    public class ThermoLoggerParser  
    {
        public static int HttpPort { get; set; } = 80;

        /// <summary>
        /// Any failure, whether in the download or the parsing, yields an empty list instead of an
        /// exception.
        /// </summary>
        public List<SensorWithData> ReadFileFromServer(IPAddress address, DateTime day, bool useSparseDataFiles = false)
        {
            string url = GetLogFileName(address, day, useSparseDataFiles);

            using (var client = new WebClient())
            {
                try
                {
                    var rawData = client.DownloadData(url);


                    // read header
                    DateTime headerTime = DateTime.MinValue;
                    List<SensorWithData> data = new List<SensorWithData>();

                    SectionInfo sectionInfo = new SectionInfo();
                    // Starting the search at byte 0 makes the first section be found from the top
                    // of the file.
                    sectionInfo.NextSectionStart = 0;

                    do
                    {
                        // When no valid section is found this returns null, the next line throws,
                        // and the catch returns an empty list.
                        sectionInfo = GetSectionInfo(rawData, sectionInfo.NextSectionStart.Value);

                        // backward compatibility; starting from 1.0.2.1
                        if (sectionInfo.TimeOffset == null)
                        {
                            sectionInfo.TimeOffset = headerTime;
                        }
                        else
                        {
                            headerTime = sectionInfo.TimeOffset.Value;
                        }

                        AddSectionData(rawData, sectionInfo, ref data);


                    } while (sectionInfo.NextSectionStart != null);


                    return data;
                }
                catch (Exception)
                {
                    return new List<SensorWithData>();
                }
            }
        }

        /// <summary>
        /// Steps through the range one hour at a time, mapping each step to a file name. Each
        /// distinct file is downloaded once. For example, 00:00 to 23:00 of one day with daily
        /// files gives 24 steps and one download.
        /// </summary>
        public List<SensorWithData> ReadDataInTimeRange(IPAddress address, DateTime fromTime, DateTime toTime, bool useSparseDataFiles)
        {
            var data = new List<SensorWithData>();
            var urls = new List<string>();

            for (DateTime time = fromTime; time <= toTime; time = time.AddHours(1))
            {
                string url = GetLogFileName(address, time, useSparseDataFiles);
                if (!urls.Contains(url))
                {
                    var theData = ReadFileFromServer(address, time, useSparseDataFiles);
                    for (int i = 0; i < theData.Count; i++)
                    {
                        // Series are merged by sensor name across files.
                        var index = data.FindIndex(s => s.SensorName == theData[i].SensorName);
                        if (index == -1)
                        {
                            data.Add(new SensorWithData(theData[i].SensorName));
                            // The first file that contains a sensor supplies its series object
                            // directly.
                            data.Last().Data = theData[i].Data;
                        } 
                        else
                        {
                            // Later files append their points, so files must come in time order to
                            // keep each series ascending.
                            data[index].Data.Append(theData[i].Data.XValues, theData[i].Data.YValues);
                        } 

                        
                    }
                }

                urls.Add(url);
            }

            return data;
        }


        /// <summary>
        /// Byte positions and names of one section, as found by GetSectionInfo.
        /// </summary>
        private class SectionInfo
        {
            public SectionInfo()
            {
                SensorNames = new List<string>();
                this.DeviceName = null;
                this.TimeOffset = null;
            }

            public int NumberOfDataPoints
            {
                get
                {
                    // Each record is a 4-byte time plus 2 bytes per sensor. With 3 sensors a
                    // record is 10 bytes, so a DataLength of 70 gives 7 points.
                    return DataLength / (SensorNames.Count * 2 + 4);
                }
            }
            public List<string> SensorNames { get; }
            public string DeviceName { get; set; }
            public DateTime? TimeOffset { get; set; }
            public int DataStartOffset { get; set; }
            public int DataLength { get; set; }
            /// <summary>
            /// Null marks the last section in the file.
            /// </summary>
            public int? NextSectionStart { get; set; }
        }

        public class SensorWithData
        {
            public SensorWithData(string sensorName)
            {
                SensorName = sensorName;
                Data = new XyDataSeries<DateTime, double>();
            }
            public string SensorName { get; set; }
            public XyDataSeries<DateTime, double> Data { get; set; }

        }

        /// <summary>
        /// WebClient whose requests use Timeout in milliseconds, 2000 by default.
        /// </summary>
        public class WebDownload : WebClient
        {
            public int Timeout { get; set; }

            public WebDownload() : this(2000)
            {
            }

            public WebDownload(int timeout)
            {
                Timeout = timeout;
            }

            protected override WebRequest GetWebRequest(Uri address)
            {
                var request = base.GetWebRequest(address);
                if (request != null)
                {
                    request.Timeout = Timeout;
                }
                return request;
            }
        }

        /// <summary>
        /// A run of 64 zeros opens a section, and a run of 16 zeros closes its name area.
        /// </summary>
        int headerStartZeros = 64;
        int headerEndZeros = 16;
        /// <summary>
        /// Returns the index just after the 0xFFFFFFFF mark that follows the next run of at least
        /// 64 zeros, or -1 if none is found. The scans stop 4 bytes before the end so that ToUInt32
        /// stays in bounds.
        /// </summary>
        private int FindNextStartHeaderEnd(byte[] rawData, int startPosition)
        {
            int numberOfZeros = 0;
            int position = -1;
            position = startPosition;

            for (; position < rawData.Length - 4; position++)
            {
                if (rawData[position] == 0)
                {
                    numberOfZeros++;
                }
                else
                {
                    numberOfZeros = 0;
                }

                if (numberOfZeros == headerStartZeros)
                    break;
            }

            if ( numberOfZeros != headerStartZeros)
            {
                // we're at the end of the file
                return -1;
            }

            // if we're here, we've found the beginning of the header
            // now we need to find the first non-zero character
            position++;
            // Zeros beyond the 64th are skipped, so a longer run is still accepted.
            for (; position < rawData.Length - 4; position++)
            {
                if (rawData[position] != 0)
                {
                    break;
                }
            }

            // check if we've found an end mark
            if (BitConverter.ToUInt32(rawData, position) == uint.MaxValue)
            {
                return position + 4;
            }
            else
            {
                return -1;
            }            
        }

        /// <summary>
        /// Returns the number of bytes before the first run of 16 zeros, or -1. For example,
        /// starting at 100 with zeros at 120..135, the loop breaks at 135, and 135-16-100+1 gives
        /// 20.
        /// </summary>
        private int GetSectionHeadersLength(byte[] rawData, int startPositionAfterStartHeader)
        {
            int numberOfZeros = 0;
            int position = -1;

            position = startPositionAfterStartHeader;
            for (; position < rawData.Length - 1; position++)
            {
                if(rawData[position] == 0)
                {
                    numberOfZeros++;
                }
                else
                {
                    numberOfZeros = 0;
                }

                if (numberOfZeros == headerEndZeros)
                    break;   
            }

            if (numberOfZeros == headerEndZeros)
            {
                return position - headerEndZeros - startPositionAfterStartHeader + 1;
            }

            return -1;
        }

        /// <summary>
        /// Returns null when no start mark, name terminator or valid marker byte is found.
        /// </summary>
        private SectionInfo GetSectionInfo(byte[] rawData, int startPosition)
        {
            SectionInfo result = new SectionInfo();

            int startHeaderPosition = FindNextStartHeaderEnd(rawData, startPosition);

            if (startHeaderPosition == -1)
            {
                // we're at the end of the file
                return null;
            }


            // start looking for data
            int headerLengthInBytes = GetSectionHeadersLength(rawData, startHeaderPosition);
            if(headerLengthInBytes == -1)
            {
                return null;
            }

            // The first 4 bytes after the mark are seconds since 1970. A value of zero leaves
            // TimeOffset null so that the caller carries the previous section's time forward.
            uint unixTime = BitConverter.ToUInt32(rawData, startHeaderPosition);
            if (unixTime != 0)
            {
                DateTime unixStartTime = new DateTime(1970, 1, 1);
                var time = unixStartTime.AddSeconds(unixTime);
                TimeZone tz = TimeZone.CurrentTimeZone;


                // Shifts to local time using the zone offset in effect at that instant.
                result.TimeOffset = time.Add(tz.GetUtcOffset(time));
            }
            else
            {
                result.TimeOffset = null;
            }

            int startPos = startHeaderPosition + 4;
            // Each tab ends a name, and any text after the last tab is ignored. For example,
            // "Dev\tA\tB\t" gives device "Dev" and sensors A and B.
            for (int i = startHeaderPosition + 4; i < startHeaderPosition + headerLengthInBytes; i++)
            {

                if (rawData[i] == '\t')
                {
                    
                    var name = Encoding.ASCII.GetString(rawData,startPos,i - startPos);

                    startPos = i + 1;
                    // parse names
                    if (result.DeviceName == null)
                    {
                        result.DeviceName = name;
                        continue;
                    }

                    result.SensorNames.Add(name);
                }
            }

            result.DataStartOffset = -1;
            // This byte follows the 16 zeros. A value of 0 means data begins right after it, 1
            // means one further byte is skipped, and any other value rejects the section.
            if(rawData[startHeaderPosition + headerLengthInBytes + headerEndZeros] == 0)
            {
                result.DataStartOffset = startHeaderPosition + headerLengthInBytes + headerEndZeros + 1;
            }
            if (rawData[startHeaderPosition + headerLengthInBytes + headerEndZeros] == 1)
            {
                result.DataStartOffset = startHeaderPosition + headerLengthInBytes + headerEndZeros + 2;
            }

            if(result.DataStartOffset == -1)
            {
                return null;
            }

            // The search resumes after the names. The 16-zero run there is too short to be taken
            // as a start mark.
            int nextStartHeaderPosition = FindNextStartHeaderEnd(rawData, startHeaderPosition + headerLengthInBytes);

            if (nextStartHeaderPosition == -1)
            {
                // we're at the end of the file
                result.NextSectionStart = null;
                // The last section runs to the end of the file.
                result.DataLength = rawData.Length - result.DataStartOffset;
            }
            else
            {
                // Backs up over the 4-byte mark and the 64 zeros, so that this section's data ends
                // and the next search begins at the start of the zero run.
                result.NextSectionStart = nextStartHeaderPosition - headerStartZeros - 4;
                result.DataLength = (nextStartHeaderPosition - headerStartZeros - 4) - result.DataStartOffset;
            }

            return result;
        }

        /// <summary>
        /// Ensures a series exists for each sensor in the section, maps each column to its series,
        /// and then walks the records.
        /// </summary>
        private void AddSectionData(byte[] rawData, SectionInfo info, ref List<SensorWithData> data)
        {

            foreach (var item in info.SensorNames)
            {
                if (data.FindIndex(x => x.SensorName == item) == -1)
                {
                    data.Add(new SensorWithData(item));
                }
            }

            int[] sensorIndices = new int[info.SensorNames.Count];
            for (int i = 0; i < info.SensorNames.Count; i++)
            {
                int index = data.FindIndex(x => x.SensorName == info.SensorNames[i]);
                sensorIndices[i] = index;
            }

            for (int i = info.DataStartOffset; i < info.DataStartOffset + info.DataLength;)
            {
                uint milliseconds = BitConverter.ToUInt32(rawData, i);
                

                // TimeOffset is never null here because ReadFileFromServer fills it from the
                // previous section's time.
                DateTime time = info.TimeOffset.Value.AddMilliseconds(milliseconds);

                for (int j = 0; j < sensorIndices.Length; j++)
                {
                    var series = data[sensorIndices[j]].Data;
                    // Points not later than the series' last time are dropped, which keeps each
                    // series strictly increasing when sections or files overlap.
                    if (series.XValues.Count > 0 && time <= series.XValues.Last())
                    {
                        // log has been merged?
                        continue;
                    }

                    // Sections with fewer than 7 records contribute no values.
                    if (info.NumberOfDataPoints >= 7)
                    {
                        ushort rawValue = BitConverter.ToUInt16(rawData, i + 4 + j * 2);
                        // The raw value is scaled by 1/128 and offset by -256. For example, 35840
                        // gives 280 - 256 = 24.0.
                        double value = (rawValue/128.0) - 256.0;

                        // Raw values 0 and 65535 are treated as no reading.
                        if(rawValue != 65535 && rawValue != 0)
                        data[sensorIndices[j]].Data.Append(time, value);
                    }                    
                }

                // Moves forward by one record: 4 time bytes plus 2 bytes per sensor.
                i = i + 4 + sensorIndices.Length * 2; 
            }
        }

        /// <summary>
        /// Converts the local time back to UTC by subtracting the zone offset, then builds the file
        /// URL. Daily files use the two-digit year, a single hex month digit and a two-digit day.
        /// For example, year 23, month 11, day 5 gives /d/23/B/05.DAT. Sparse files use
        /// /d/YY/Wnn.DAT.
        /// </summary>
        public string GetLogFileName(IPAddress address, DateTime time, bool useSparseDataFiles)
        {
            TimeZone tz = TimeZone.CurrentTimeZone;
            time = time.Subtract(tz.GetUtcOffset(time));


            string year = (time.Year - 2000).ToString("00");
            if(useSparseDataFiles)
            {
                int week = GetWeek(time);
                return "http://" + address.ToString() + ":" + HttpPort + "/d/" + year + "/W" + week.ToString("00") + ".DAT";
            } 
            else
            {
                string month = time.Month.ToString("X").ToUpperInvariant();
                string day = time.Day.ToString("00");
                return "http://" + address.ToString() + ":" + HttpPort + "/d/" + year + "/" + month + "/" + day + ".DAT";
            }
        }

        /// <summary>
        /// Zero-based count of whole 7-day blocks since January 1 of the same year. Days 1 to 7
        /// give week 0, and day 8 gives week 1.
        /// </summary>
        private int GetWeek(DateTime time)
        {
            DateTime firstDayOfThisYear = new DateTime(time.Year, 1, 1);
            return (int)Math.Floor((time - firstDayOfThisYear).TotalDays / 7);
        }


    }
}
