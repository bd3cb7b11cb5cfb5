using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace OpticalLaserControl
{
    /// <summary>
    /// A laser's configuration: the stages, LDDs, sensors and aux outputs built from its
    /// configuration CSV.
    /// </summary>
    public class Data
    {
        private readonly ArduinoController _arduino;

        public Data(ArduinoController arduino)
        {
            _arduino = arduino;
        }

        public ushort SerialNumber { get; private set; }

        public ushort MaxRatedPower { get; private set; }

        public bool PilotLaserAvailable { get; private set; }

        /// <summary>
        /// Null when the configuration has neither an aux analog output nor aux modulation.
        /// </summary>
        public AuxOutputsController AuxOutputs { get; private set; }

        public ObservableCollection<StageController> Stages { get; } = new ObservableCollection<StageController>();

        public ObservableCollection<SensorController> Sensors { get; } = new ObservableCollection<SensorController>();

        /// <summary>
        /// All LDDs, ordered by stage.
        /// </summary>
        public List<LddController> LDDs { get; } = new List<LddController>();

        /// <summary>
        /// The sensor shown in the laser's grid row, or null.
        /// </summary>
        public SensorController DisplaySensor { get; private set; }

        public SensorController PowerSensor { get; private set; }

        public SensorController PyrometerSensor { get; private set; }

        public int PyrometerSensorIdx { get; private set; } = -1;

        public int StageCount => Stages.Count;

        public int LDDCount => LDDs.Count;

        public int SensorCount => Sensors.Count;

        public StageController GetFinalStage()
        {
            return Stages[Stages.Count - 1];
        }

        /// <summary>
        /// Parses the configuration CSV (for the firmware version the ArduinoController last read;
        /// 0 without one) and builds the controllers. Bad configuration throws ArgumentException or
        /// FileFormatException.
        /// </summary>
        public LaserError ReadControllerValues(Stream csv)
        {
            var reader = new DataReader(_arduino?.FirmwareVersion ?? 0);
            reader.Parse(csv);
            reader.ReadChips();
            var globals = reader.ReadGlobals();
            var sensors = reader.ReadSensors();
            var ldds = reader.ReadLDDs();
            reader.ReadPowerTable();

            SerialNumber = globals.GlobalConfig.SerialNum;
            MaxRatedPower = globals.GlobalConfig.MaxRatedPower;
            PilotLaserAvailable = globals.PilotLaserAvailable;

            foreach (var values in sensors)
            {
                var sensor = new SensorController(_arduino, SerialNumber, values);
                Sensors.Add(sensor);
                if (values.sensor_CV.Type == (byte)SensorType.OutputPower)
                {
                    PowerSensor = sensor;
                }
                else if (values.sensor_CV.Type == (byte)SensorType.Pyrometer)
                {
                    PyrometerSensor = sensor;
                    PyrometerSensorIdx = values.Index;
                }
            }

            if (globals.LCSensorIndex < Sensors.Count)
            {
                DisplaySensor = Sensors[globals.LCSensorIndex];
            }

            // DataReader guarantees at least one LDD, stages starting at 0 and rising by one.
            var stageCount = ldds[ldds.Count - 1].LDD_CV.Stage + 1;
            for (var i = 0; i < stageCount; i++)
            {
                var stageLdds = ldds.Where(l => l.LDD_CV.Stage == i).Select(l => new LddController(_arduino, SerialNumber, l)).ToList();
                LDDs.AddRange(stageLdds);
                var name = i == stageCount - 1 ? globals.finalStageName : $"Stage {i}";
                Stages.Add(new StageController(_arduino, SerialNumber, i, name, stageLdds));
            }

            if (globals.auxAnalogOutput != 255 || globals.auxModMax > 0)
            {
                var aux = ldds.FirstOrDefault(l => l.Index == globals.auxAnalogOutput);
                AuxOutputs = new AuxOutputsController(_arduino, SerialNumber, aux.LDD_CV, aux.Name,
                    globals.auxAnalogOutput, globals.auxModMax, globals.auxModMin);
            }

            return LaserError.OK;
        }

        /// <summary>
        /// OK when the controller's config ID is the CRC32 of the file's text, NeedInit otherwise.
        /// </summary>
        public LaserError VerifyCRC(string csvPath)
        {
            return _arduino.VerifyConfigID(CRC32.Compute(File.ReadAllText(csvPath))) ? LaserError.OK : LaserError.NeedInit;
        }
    }
}
