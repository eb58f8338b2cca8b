/*
 * Holds the program's motor, sensor and radio settings plus an ordered list of Threshold entries,
 * and converts them to and from an XmlDocument rooted at AutoCapCore. Construction fills every
 * property with defaults; Serialize writes one Motor, Sensor and Radio element and one Threshold
 * element per entry. Deserialize reads these back into the same instance, so any attribute it
 * treats as optional keeps its earlier value. Decimals are written and read with the invariant
 * culture, so files move between locales without changing the decimal separator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace NORMETO.AutoCap
{
	#region Serialization classes.
	/// <summary>
	/// One entry of the threshold list; the constructor sets the values that Deserialize keeps when
	/// optional attributes are absent.
	/// </summary>
	public class Threshold
	{
		public decimal SWR
		{
			get;
			set;
		}

		public decimal Size
		{
			get;
			set;
		}

		public decimal Effort
		{
			get;
			set;
		}

		public bool IsStep
		{
			get;
			set;
		}

		public Threshold()
		{
			SWR = 2.0M;
			Size = 0.1M;
			Effort = 1.0M;
			IsStep = false;
		}
	}
	#endregion

	public class CoreConfig
	{
		public MotorTypes MotorType
		{
			get;
			set;
		}

		public string MotorControlPort
		{
			get;
			set;
		}

		public bool MotorPolarityReversed
		{
			get;
			set;
		}

		public bool MotorRelayRolesReversed
		{
			get;
			set;
		}

		public int MotorOutputPort
		{
			get;
			set;
		}

		public bool MotorBrakingEnabled
		{
			get;
			set;
		}

		public SensorTypes SensorType
		{
			get;
			set;
		}

		public string SensorPort
		{
			get;
			set;
		}

		public decimal SensorEpsilon
		{
			get;
			set;
		}

		public Threshold[] Thresholds
		{
			get;
			set;
		}

		public decimal ReadDelay
		{
			get;
			set;
		}

		public uint MaxStepRate
		{
			get;
			set;
		}

		public bool ReadOnlySWR
		{
			get;
			set;
		}

		public decimal MinPower
		{
			get;
			set;
		}

		public ushort AlarmCount
		{
			get;
			set;
		}

		public RadioTypes RadioType
		{
			get;
			set;
		}

		public string RadioHost
		{
			get;
			set;
		}
		public int RadioPort
		{
			get;
			set;
		}

		public bool RadioLearningEnabled
		{
			get;
			set;
		}

		/// <summary>
		/// The default list runs from highest SWR to lowest (6.0, 3.0, 2.0, 1.5), and Size shrinks
		/// with each step (0.25 down to 0.05).
		/// </summary>
		public CoreConfig()
		{
			MinPower = 5.0M;
			AlarmCount = 3;
			MotorControlPort = "None";
			MotorPolarityReversed = false;
			MotorRelayRolesReversed = false;
			MotorType = MotorTypes.RS232;
			RadioHost = "localhost";
			RadioPort = 8080;
			RadioType = RadioTypes.None;
			RadioLearningEnabled = true;
			ReadDelay = 0.3M;
			MaxStepRate = 100;
			ReadOnlySWR = false;
			SensorPort = "None";
			SensorType = SensorTypes.LP100A;
			SensorEpsilon = 0.05M;	// Newer spec makes this smaller.
			Thresholds = new Threshold[] 
			{
				new Threshold() { SWR = 6.0M, Size = 0.25M, Effort = 1.0M, },
				new Threshold() { SWR = 3.0M, Size = 0.20M, Effort = 1.0M, },
				new Threshold() { SWR = 2.0M, Size = 0.10M, Effort = 1.0M, },
				new Threshold() { SWR = 1.5M, Size = 0.05M, Effort = 1.0M, },
			};
		}

		/// <summary>
		/// Thresholds must not be null, because the loop below enumerates it. Booleans and enums
		/// are written with ToString, giving text such as True and an enum member name, which
		/// bool.Parse and Enum.Parse in Deserialize accept.
		/// </summary>
		public System.Xml.XmlDocument Serialize()
		{
			XmlDocument doc = new XmlDocument();

			XmlElement elRoot = doc.CreateElement("AutoCapCore");
			// Deserialize never reads this Version attribute.
			elRoot.SetAttribute("Version",
				System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
			doc.AppendChild(elRoot);

			XmlElement elThresholds = doc.CreateElement("Thresholds");
			elRoot.AppendChild(elThresholds);

			foreach (Threshold t in Thresholds)
			{
				XmlElement elThreshold = doc.CreateElement("Threshold");
				elThreshold.SetAttribute("SWR", t.SWR.ToString(System.Globalization.CultureInfo.InvariantCulture));
				elThreshold.SetAttribute("Size", t.Size.ToString(System.Globalization.CultureInfo.InvariantCulture));
				elThreshold.SetAttribute("Effort", t.Effort.ToString(System.Globalization.CultureInfo.InvariantCulture));
				elThreshold.SetAttribute("IsStep", t.IsStep.ToString());
				elThresholds.AppendChild(elThreshold);
			}

			XmlElement elMotor = doc.CreateElement("Motor");
			elMotor.SetAttribute("Type", MotorType.ToString());
			// Written as ControlPort, but Deserialize prefers an older Port attribute when an
			// element has both.
			elMotor.SetAttribute("ControlPort", MotorControlPort);
			elMotor.SetAttribute("OutputPort", MotorOutputPort.ToString());
			elMotor.SetAttribute("Reverse", MotorPolarityReversed.ToString());
			elMotor.SetAttribute("ReverseRelay", MotorRelayRolesReversed.ToString());
			elMotor.SetAttribute("BrakingEnabled", MotorBrakingEnabled.ToString());
			elRoot.AppendChild(elMotor);

			XmlElement elSensor = doc.CreateElement("Sensor");
			elSensor.SetAttribute("Type", SensorType.ToString());
			elSensor.SetAttribute("Port", SensorPort);
			elSensor.SetAttribute("Delay", ReadDelay.ToString(System.Globalization.CultureInfo.InvariantCulture));
			elSensor.SetAttribute("MaxStepRate", MaxStepRate.ToString());
			elSensor.SetAttribute("OnlySWR", ReadOnlySWR.ToString());
			elSensor.SetAttribute("MinPower", MinPower.ToString(System.Globalization.CultureInfo.InvariantCulture));
			elSensor.SetAttribute("Epsilon", SensorEpsilon.ToString(System.Globalization.CultureInfo.InvariantCulture));
			elSensor.SetAttribute("AlarmCount", AlarmCount.ToString());
			elRoot.AppendChild(elSensor);

			XmlElement elRadio = doc.CreateElement("Radio");
			elRadio.SetAttribute("Type", RadioType.ToString());
			elRadio.SetAttribute("Host", RadioHost);
			elRadio.SetAttribute("Port", RadioPort.ToString());
			elRadio.SetAttribute("Learning",  RadioLearningEnabled.ToString());
			elRoot.AppendChild(elRadio);

			return doc;
		}

		/// <summary>
		/// Any parse failure throws, and the properties already assigned stay changed, so the
		/// instance can be left half-updated. Reaching the end always returns true.
		/// </summary>
		public bool Deserialize(System.Xml.XmlDocument doc)
		{
			// Only direct children of the root are matched, by local name. Unknown elements are
			// ignored, and if a name repeats, the later element overwrites the earlier one.
			foreach (XmlElement el in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
			{
				switch (el.LocalName)
				{
					case "Radio":
						// Type and Port are required; if either is missing, Enum.Parse or
						// int.Parse throws.
						RadioType = (RadioTypes)Enum.Parse(typeof(RadioTypes),
							el.GetAttribute("Type"));
						RadioHost = el.GetAttribute("Host");
						RadioPort = int.Parse(el.GetAttribute("Port"));
						// Unlike the other optional attributes, a missing Learning attribute
						// resets the value to true instead of keeping the current one.
						if (el.HasAttribute("Learning"))
						{
							RadioLearningEnabled = bool.Parse(el.GetAttribute("Learning"));
						}
						else
						{
							RadioLearningEnabled = true;
						}
						break;

					case "Sensor":
						// The legacy name ArduinoV1 is matched without regard to case and maps to
						// AutoCapV1. Every other name goes through a case-sensitive Enum.Parse.
						if (string.Equals(el.GetAttribute("Type"), "ArduinoV1",
							StringComparison.InvariantCultureIgnoreCase))
							SensorType = SensorTypes.AutoCapV1;
						else
							SensorType = (SensorTypes)Enum.Parse(typeof(SensorTypes),
								el.GetAttribute("Type"));
						SensorPort = el.GetAttribute("Port");
						ReadDelay = decimal.Parse(el.GetAttribute("Delay"),
							System.Globalization.CultureInfo.InvariantCulture);
						// Delay and MinPower are required. MaxStepRate, Epsilon, OnlySWR and
						// AlarmCount are optional, and each keeps its current value when absent.
						if (el.HasAttribute("MaxStepRate"))
						{
							MaxStepRate = uint.Parse(el.GetAttribute("MaxStepRate"));
						}
						MinPower = decimal.Parse(el.GetAttribute("MinPower"),
							System.Globalization.CultureInfo.InvariantCulture);
						if (el.HasAttribute("Epsilon"))
						{
							SensorEpsilon = decimal.Parse(el.GetAttribute("Epsilon"),
								System.Globalization.CultureInfo.InvariantCulture);
						}
						if (el.HasAttribute("OnlySWR"))
						{
							ReadOnlySWR = bool.Parse(el.GetAttribute("OnlySWR"));
						}
						if (el.HasAttribute("AlarmCount"))
						{
							AlarmCount = ushort.Parse(el.GetAttribute("AlarmCount"));
						}
						break;

					case "Motor":
						if (string.Equals(el.GetAttribute("Type"), "ArduinoV1",
							StringComparison.InvariantCultureIgnoreCase))
							MotorType = MotorTypes.AutoCapV1;
						else
							MotorType = (MotorTypes)Enum.Parse(typeof(MotorTypes),
								el.GetAttribute("Type"));
						// Port is checked first, so it wins when both are present. If neither is
						// present, MotorControlPort keeps its current value.
						if (el.HasAttribute("Port"))
						{
							// Old version of Motor element had Port instead of
							// ControlPort.
							MotorControlPort = el.GetAttribute("Port");
						}
						else if (el.HasAttribute("ControlPort"))
						{
							// In the interest of backward-compatibility, accept both.
							MotorControlPort = el.GetAttribute("ControlPort");
						}
						if (el.HasAttribute("OutputPort"))
						{
							MotorOutputPort = int.Parse(el.GetAttribute("OutputPort"));
						}
						// Reverse is required, while OutputPort, ReverseRelay and BrakingEnabled
						// are optional.
						MotorPolarityReversed = bool.Parse(el.GetAttribute("Reverse"));
						if (el.HasAttribute("ReverseRelay"))
						{
							MotorRelayRolesReversed = bool.Parse(el.GetAttribute("ReverseRelay"));
						}
						if (el.HasAttribute("BrakingEnabled"))
						{
							MotorBrakingEnabled = bool.Parse(el.GetAttribute("BrakingEnabled"));
						}
						break;

					case "Thresholds":
						// Every element child counts, whatever its name, so the array is sized to
						// match. An empty Thresholds element yields an empty array.
						LinkedList<XmlElement> elThresholds = new LinkedList<XmlElement>(
							el.ChildNodes.OfType<XmlElement>());

						Threshold[] newThresholds = new Threshold[elThresholds.Count];
						int index = 0;
						// Constructor forces default reset.
						foreach (XmlElement el2 in elThresholds)
						{
							// A Delay attribute takes precedence over Size. For example,
							// <Threshold SWR="3.0" Delay="0.2"/> gives SWR 3.0, Size 0.2, Effort
							// 1.0 and IsStep false.
							newThresholds[index++] = new Threshold()
							{
								SWR = decimal.Parse(el2.GetAttribute("SWR"),
									System.Globalization.CultureInfo.InvariantCulture),
								Size = (el2.HasAttribute("Delay") ?
									decimal.Parse(el2.GetAttribute("Delay"),
									System.Globalization.CultureInfo.InvariantCulture) :
									decimal.Parse(el2.GetAttribute("Size"),
									System.Globalization.CultureInfo.InvariantCulture)),
								Effort = (el2.HasAttribute("Effort") ?
									decimal.Parse(el2.GetAttribute("Effort"),
									System.Globalization.CultureInfo.InvariantCulture) :
									1.0M),
								IsStep = (el2.HasAttribute("IsStep") ?
									bool.Parse(el2.GetAttribute("IsStep")) :
									false),
							};
						}
						// The list is swapped in only after every entry has parsed, so a failure
						// inside the loop leaves the previous thresholds untouched.
						Thresholds = newThresholds;
						break;
				}
			}
			return true;
		}
	}
}
