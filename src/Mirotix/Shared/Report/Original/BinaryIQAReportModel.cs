/*
 * Holds a report read by BinaryFormatter from older binary report files and converts it into the
 * XML-serializable ReportModel. OnDeserializedMethod runs after deserialization and fills in a
 * missing calibration due date. ToReportModel then copies the header fields, turns each
 * OptionAndResult into a Test, and turns each of its TestRecords into a Result of that Test. The
 * binary format restores members by field name, so renaming or retyping a field stops existing
 * files from loading.
 */
using System;
using System.Collections.Generic;

using Mirotix.Shared.Report;
using System.Runtime.Serialization;
using Mirotix.Platform;

namespace Mirotix.Shared.Report.Original
{
    [Serializable]
    public class BinaryIQAReportModel
    {
        public string _serialNumber = "";
        public string _instrumentName = "";
        public string _lastCalibrationDate = "";
        public string _calibrationDueDate = "";
        public string _softwareVersion = "";
        public string _firmwareVersion = "";        
        public string _companyName = "";
        public string _operator = "Enter Operator/Company name";
        public string _site = "Enter Site name";
        public string _sector = "Enter Sector name";
        public string _feeder = "Enter Feeder name";

        public int _reportNumber;

        public List<OptionAndResult> _optionAndResultsList = new List<OptionAndResult>();

        /// <summary>
        /// Runs after the binary formatter has restored every field. When no due date was stored,
        /// it is set to twelve months after the last calibration date, written as "dd MMMM yyyy" in
        /// the current culture. A date that does not parse, including a null or empty one, gives
        /// "Unknown".
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            if(String.IsNullOrEmpty(_calibrationDueDate))
            {
                try
                {
                    DateTime d = DateTime.Parse(_lastCalibrationDate);
                    _calibrationDueDate = d.AddMonths(12).ToString("dd MMMM yyyy");
                }
                catch(Exception)
                {
                    _calibrationDueDate = "Unknown";
                }
            }
        }

        /// <summary>
        /// Builds a version 1 ReportModel, and ReportModel.Read upgrades it afterwards, so Version
        /// must stay 1 here for that upgrade to run. _lastCalibrationDate is not carried over; only
        /// the derived due date is.
        /// </summary>
        public ReportModel ToReportModel()
        {
            ReportModel report = new ReportModel();

            report.Version = 1;
            report.SerialNumber = _serialNumber;
            report.InstrumentName = _instrumentName;
            report.CalibrationDueDate = _calibrationDueDate;
            report.SoftwareVersion = _softwareVersion;
            report.FirmwareVersion = _firmwareVersion;
            report.ReportNumber = _reportNumber;
            report.Company = _companyName;
            report.Operator = _operator;
            report.Site = _site;
            report.Sector = _sector;
            report.Feeder = _feeder;

            report.Tests = new List<Test>();
            foreach (OptionAndResult b1 in _optionAndResultsList)
            {
                // The order text is either a number or a name. Int32.TryParse sets order to 0 when
                // it fails, so every branch of the chain below must assign a value. For example,
                // "7" gives 7 and "SeventhOrder" gives 7, while any other text, including an empty
                // string, gives 3.
                int order = 3;

                if (!Int32.TryParse(b1._order, out order))
                {
                    if("FifthOrder".Equals(b1._order))
                    {
                        order = 5;
                    }
                    else if("SeventhOrder".Equals(b1._order))
                    {
                        order = 7;
                    }
                    else if("NinthOrder".Equals(b1._order))
                    {
                        order = 9;
                    }
                    else
                    {
                        order = 3;
                    }
                }

                // Frequencies are multiplied by 1000 and converted to uint, so a stored 1930.5
                // becomes 1930500. Any fraction left after scaling is dropped, and a negative or
                // too-large value throws OverflowException because decimal conversions are
                // checked. The first argument leaves rlThreshold_dB null.
                Test test = new Test(
                                    null,
                                    (double)b1._thresholdValue,
                                    (uint)(b1._f1 * 1000),
                                    (uint)(b1._f2 * 1000),
                                    (uint)(b1._fx * 1000),
                                    order
                                    );
                test.PIMUnits = b1._thresholdUnit;
                report.Tests.Add(test);

                foreach (OptionAndResult.TestRecord r in b1._testRecordList)
                {
                    // Powers are stored once per OptionAndResult, so every record of that option
                    // gets the same P1 and P2, used both as setpoints and as measured powers. The
                    // record's description becomes its only tag, and the record's _powerUnit is
                    // not used.
                    Result result = new Result(
                                                new List<string> { r._description },
                                                r._time,
                                                (double)b1._p1,
                                                (double)b1._p2,
                                                (double)b1._p1,
                                                (double)b1._p2,
                                                null, // no rl1 or rl2
                                                null,
                                                (double)r._pim,
                                                (double)r._pimPeak,
                                                r._pass,
                                                null, // lat/lon unknown
                                                true, // default to true for these older reports in all cases
                                                true
                                                );

                    test.Results.Add(result);
                }
            }

            return report;
        }        

        [Serializable]
        public class OptionAndResult
        {
            public String _order = "";
            public decimal _f1;
            public decimal _f2;
            public decimal _fx;
            public decimal _p1;
            public decimal _p2;
            public String _thresholdUnit = "";
            public decimal _thresholdValue;
            public List<TestRecord> _testRecordList;

            public OptionAndResult(decimal f1, decimal f2, decimal fx, String order, decimal p1, decimal p2, String unit, decimal threshold)
            {
                _f1 = f1;
                _f2 = f2;
                _fx = fx;
                _p1 = p1;
                _p2 = p2;
                _order = order;
                _thresholdUnit = unit;
                _thresholdValue = threshold;
                _testRecordList = new List<TestRecord>();
            }

            [Serializable]
            public class TestRecord
            {
                public String _description = "";
                public DateTime _time;
                public decimal _pim;
                public decimal _pimPeak;
                public String _powerUnit;
                public bool _pass;

                public TestRecord(String description, DateTime time, decimal pim, decimal pimPeak, String powerUnit, bool pass)
                {
                    _description = description;
                    _time = time;
                    _pim = pim;
                    _pimPeak = pimPeak;
                    _powerUnit = powerUnit;
                    _pass = pass;
                }
            }
        }
    }    
}
