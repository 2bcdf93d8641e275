/*
 * Stores a test report as a list of Tests, each holding the Results measured with one set of
 * thresholds, frequencies and product, and reads and writes it as XML. Read also accepts older
 * binary files through BinarySerializationBinder and BinaryIQAReportModel, then upgrades version 1
 * reports in place to version 2. During measurement, AddResult appends each Result to the last
 * Test and starts a new Test whenever those parameters change.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Mirotix.Shared.Report.Original
{
    public class ReportModel
    {
        /// <summary>
        /// Tries XML first and falls back to the binary format on any failure. If the binary
        /// attempt also fails or yields some other type, the XML exception is thrown, so an
        /// unreadable file always surfaces the XML error.
        /// </summary>
        public static ReportModel Read(string fileName)
        {
            if(String.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("Report file name cannot be empty or null");
            }

            ReportModel ret = null;

            try
            {

            using (TextReader reader = new StreamReader(fileName))
            {
                XmlSerializer deserializer = new XmlSerializer(typeof(ReportModel));
                ret = (ReportModel)deserializer.Deserialize(reader);
            }
            }
            catch(Exception e)
            {
                try
                {
                    object o;

                    using (FileStream r = new FileStream(fileName, FileMode.Open))
                    {
                        System.Runtime.Serialization.Formatters.Binary.BinaryFormatter b = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                        b.Binder = new BinarySerializationBinder();
                        o = b.Deserialize(r);                        
                    }

                    if(o is BinaryIQAReportModel)
                    {
                        BinaryIQAReportModel report = (BinaryIQAReportModel)o;
                        ret = report.ToReportModel();
                    }
                    else
                    {
                        throw e;
                    }
                }
                catch(Exception)
                {
                    throw e;
                }
            }

            // Version 1 covers binary files, which ToReportModel marks as 1, and XML files saved
            // with Version 1. The default constructor sets LATEST_VERSION and XmlSerializer only
            // overwrites elements present in the file, so an XML file without a Version element
            // counts as version 2 and skips this upgrade.
            if(ret.Version == 1)
            {
                // The loop removes entries from ret.Tests, which would break a foreach over that
                // list, so it iterates over an array copy instead.
                Test[] tests = new Test[ret.Tests.Count];
                ret.Tests.CopyTo(tests, 0);
                foreach(Test t in tests)
                {
                    // Tests without results are dropped, which also keeps the dBc conversion below
                    // from reading Results[0] of an empty list.
                    if(t.Results.Count == 0)
                    {
                        ret.Tests.Remove(t);
                    }
                    else
                    {
                        foreach(Result r in t.Results)
                        {
                            if(!String.IsNullOrEmpty(r.Description) && r.Tags.Count == 0)
                            {
                                r.Tags.Add(r.Description);
                            }

                            // Version 1 setpoints are overwritten with the measured powers.
                            r.P1Setpoint_dBm = r.P1_dBm;
                            r.P2Setpoint_dBm = r.P2_dBm;
                        }

                        // PIM values in dBc are converted to dBm using each result's own P1 and
                        // P2, while the threshold uses the first result's powers. Until this runs,
                        // the _dBm fields hold dBc values; PIMUnits is then set to match the
                        // converted values.
                        if(t.PIMUnits == "dBc")
                        {
                            t.PIMThreshold_dBm = Mirotix.Platform.PIM.PIMUnitConverter.ToDBm(t.PIMThreshold_dBm, t.Results[0].P1_dBm, t.Results[0].P2_dBm);
                            foreach(Result r in t.Results)
                            {
                                r.PIM_dBm = Mirotix.Platform.PIM.PIMUnitConverter.ToDBm(r.PIM_dBm, r.P1_dBm, r.P2_dBm);
                                r.PIMPeak_dBm = Mirotix.Platform.PIM.PIMUnitConverter.ToDBm(r.PIMPeak_dBm, r.P1_dBm, r.P2_dBm);
                            }

                            t.PIMUnits = "dBm";
                        }
                    }
                }

                ret.Version = 2;
            }

            return ret;
        }

        public ReportModel()
        {
            Version = LATEST_VERSION;
        }

        /// <summary>
        /// Reads the file and copies its fields into this instance. LoadReport does not copy
        /// Version, which keeps LATEST_VERSION from this(), matching the upgrade Read has already
        /// applied. Tests is shared with the read model, not copied.
        /// </summary>
        public ReportModel(string fileName) 
            : this()
        {
            ReportModel model = Read(fileName);
            LoadReport(model);
        }

        /// <summary>
        /// Serializes the whole model as XML to fileName, replacing any existing file. Reading that
        /// file back gives the same Version, so a version 2 file is not upgraded again.
        /// </summary>
        public void Write(string fileName)
        {
            if(String.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("File name must not be null or empty", "fileName");
            }

            XmlSerializer serializer = new XmlSerializer(typeof(ReportModel));
            TextWriter writer = new StreamWriter(fileName);
            serializer.Serialize(writer, this);
            writer.Close();
        }

        /// <summary>
        /// Copies every property except Version. Tests ends up referencing the same list as the
        /// source model.
        /// </summary>
        public void LoadReport(ReportModel model)
        {
            SerialNumber = model.SerialNumber;
            InstrumentName = model.InstrumentName;
            CalibrationDueDate = model.CalibrationDueDate;
            FirmwareVersion = model.FirmwareVersion;
            SoftwareVersion = model.SoftwareVersion;
            Company = model.Company;
            Operator = model.Operator;
            Site = model.Site;
            Sector = model.Sector;
            Feeder = model.Feeder;
            Remarks = model.Remarks;
            ReportNumber = model.ReportNumber;
            Saved = model.Saved;
            Tests = model.Tests;
        }

        public const int LATEST_VERSION = 2;

        public int Version
        {
            get;
            set;
        }

        public string SerialNumber
        {
            get;
            set;
        }

        public string InstrumentName
        {
            get;
            set;
        }


        public string CalibrationDueDate
        {
            get;
            set;
        }

        public string FirmwareVersion
        {
            get;
            set;
        }

        public string SoftwareVersion
        {
            get;
            set;
        }

        public string Company
        {
            get;
            set;
        }

        public string Operator
        {
            get;
            set;
        }

        public string Site
        {
            get;
            set;
        }

        public string Sector
        {
            get;
            set;
        }

        public string Feeder
        {
            get;
            set;
        }

        public string Remarks { get; set; }

        public int ReportNumber
        {
            get;
            set;
        }

        /// <summary>
        /// Excluded from XML, so a model produced by Read has Saved false, the bool default.
        /// </summary>
        [XmlIgnore()]
        public bool Saved
        {
            get;
            set;
        }

        public System.Collections.Generic.List<Test> Tests
        {
            get;
            set;
        }

        /// <summary>
        /// Appends a measurement to the report. When IsLastTestValid finds that the last Test has
        /// the same rlThreshold_dB, pimThreshold_dBm, three frequencies and product, the result
        /// joins that Test; otherwise a new Test is added first. For example, PIM thresholds of
        /// -150, -150, -140, -150 produce three Tests holding 2, 1 and 1 results, because only the
        /// last Test is compared. Returns the created Result.
        /// </summary>
        public Result AddResult(double? rlThreshold_dB,
                                double pimThreshold_dBm,
                                double tx1Frequency_kHz,
                                double tx2Frequency_kHz,
                                double rxFrequency_kHz,
                                int product,
                                System.Collections.Generic.List<String> tags,
                                DateTime time,
                                double p1Setpoint_dBm,
                                double p2Setpoint_dBm,
                                double p1_dBm,
                                double p2_dBm,
                                double? rl1_dB,
                                double? rl2_dB,
                                double pim_dBm,
                                double pimPeak_dBm,
                                bool pass,
                                Mirotix.Platform.Location location,
                                bool tx1Enabled,
                                bool tx2Enabled)
        {
            if (Tests == null)
            {
                Tests = new System.Collections.Generic.List<Test>();
            }

            if (!IsLastTestValid(rlThreshold_dB, pimThreshold_dBm, tx1Frequency_kHz, tx2Frequency_kHz, rxFrequency_kHz, product))
            {
                Tests.Add(new Test(rlThreshold_dB,
                                   pimThreshold_dBm,
                                   tx1Frequency_kHz,
                                   tx2Frequency_kHz,
                                   rxFrequency_kHz,
                                   product));
            }

            Test currentTest = Tests[Tests.Count - 1];

            Result result = new Result(tags,
                           time,
                           p1Setpoint_dBm,
                           p2Setpoint_dBm,
                           p1_dBm,
                           p2_dBm,
                           rl1_dB,
                           rl2_dB,
                           pim_dBm,
                           pimPeak_dBm,
                           pass,
                           location,
                           tx1Enabled,
                           tx2Enabled);

            currentTest.Results.Add(result);

            return result;
        }

        /// <summary>
        /// Uses exact equality on every value. For the nullable RL threshold, two nulls compare
        /// equal, but null and a number do not. A null or empty Tests list always counts as no
        /// match.
        /// </summary>
        private bool IsLastTestValid(double? rlThreshold_dB,
                                double pimThreshold_dBm,
                                double tx1Frequency_kHz,
                                double tx2Frequency_kHz,
                                double rxFrequency_kHz,
                                int product)
        {
            if(Tests == null || Tests.Count == 0)
            {
                return false;
            }

            Test lastTest = Tests[Tests.Count - 1];

            return lastTest.RLThreshold_dB == rlThreshold_dB &&
                   lastTest.PIMThreshold_dBm == pimThreshold_dBm &&
                   lastTest.Tx1Frequency_kHz == tx1Frequency_kHz &&
                   lastTest.Tx2Frequency_kHz == tx2Frequency_kHz &&
                   lastTest.RxFrequency_kHz == rxFrequency_kHz &&
                   lastTest.Product == product;
        }

        /// <summary>
        /// Joins Site, Sector, Feeder, Operator, today's date and ReportNumber with underscores.
        /// The date is year, abbreviated month name in the current culture, and day. No file
        /// extension is added.
        /// </summary>
        public string GetReportFileName()
        {
            return
            string.Join("_",
                Site,
                Sector,
                Feeder,
                Operator,
                System.DateTime.Now.ToString("yyyyMMMdd"),
                ReportNumber);
        }
    }
}
