namespace Fenbetix.Core.Mavlink;

/// <summary>
/// Byte offsets into MAVLink message payloads for the messages FENBETIX reads directly.
/// </summary>
/// <remarks>
/// <para>
/// These are hand-resolved from the ArduPilot <c>ardupilotmega</c> dialect's XML and
/// its MAVLink 2 wire ordering (fields sorted by descending type size, declaration
/// order preserved within a size):
/// <c>message_definitions/v1.0/ardupilotmega.xml</c> in
/// https://github.com/ArduPilot/ardupilot. A byte the dialect marks
/// <c>invalid="true"</c> encodes as the type's maximum value and means "no reading".
/// </para>
/// </remarks>
public static class MavlinkPayloads
{
	/// <summary>
	/// RC_CHANNELS (msg 65, 42 octets): <c>time_boot_ms</c>, <c>chan1_raw</c> to
	/// <c>chan18_raw</c>, <c>chancount</c> and <c>rssi</c>. A channel ArduPilot holds
	/// at its maximum means the receiver is not sending that channel.
	/// </summary>
	public static class RcChannels
	{
		public const int TimeBootMs = 0;
		public const int FirstChannel = 4;
		/// <summary>
		/// This is the offset of the chancount byte, not a number of channels.
		/// </summary>
		public const int ChannelCount = 40;
		public const int Rssi = 41;

		/// <summary>Channel <paramref name="oneBasedIndex"/> of 1 through 18.</summary>
		public static int Channel(int oneBasedIndex) => FirstChannel + (oneBasedIndex - 1) * 2;
	}

	/// <summary>
	/// COMMAND_LONG (msg 76, 33 octets): seven float parameters, the command id and
	/// the addressing fields.
	/// </summary>
	public static class CommandLong
	{
		public const int Param1 = 0;
		/// <summary>
		/// Command follows seven 4-byte floats: 7 × 4 = 28.
		/// </summary>
		public const int Command = 28;
		public const int TargetSystem = 30;
		public const int TargetComponent = 31;
		public const int Confirmation = 32;
		public const int Length = 33;

		/// <summary>Parameter <paramref name="oneBasedIndex"/> of 1 through 7.</summary>
		public static int Param(int oneBasedIndex) => (oneBasedIndex - 1) * 4;
	}

	/// <summary>
	/// SERVO_OUTPUT_RAW (msg 36). Sixteen servos, of which 1-8 are the main outputs
	/// and are always sent; 9-16 (<c>servoN_raw</c>, a MAVLink 2 extension) are
	/// present only when the message is 37 octets. Values outside ArduPilot's
	/// 800-2200 µs range are meaningless and must not be shown.
	/// </summary>
	public static class ServoOutputRaw
	{
		public const int TimeUsec = 0;
		/// <summary>
		/// Port sits between servo8 and the extension servos, so servos 9-16 do not follow 1-8
		/// directly.
		/// </summary>
		public const int Port = 20;
		/// <summary>
		/// The base message ends after Port at 21 octets; 37 includes the extension servos.
		/// </summary>
		public const int Length = 37;

		/// <summary>Servo <paramref name="oneBasedIndex"/> of 1 through 16.</summary>
		public static int Servo(int oneBasedIndex) => oneBasedIndex <= 8
			? 4 + (oneBasedIndex - 1) * 2
			: 21 + (oneBasedIndex - 9) * 2;
	}

	/// <summary>
	/// ATTITUDE (msg 30, 28 octets): the estimated attitude and body rates. Angles
	/// are radians; rates are rad/s.
	/// </summary>
	public static class Attitude
	{
		public const int TimeBootMs = 0;
		public const int Roll = 4;
		public const int Pitch = 8;
		public const int Yaw = 12;
		public const int RollSpeed = 16;
		public const int PitchSpeed = 20;
		public const int YawSpeed = 24;
	}

	/// <summary>
	/// AUTOPILOT_VERSION (msg 148, 78 octets): the hardware that answered, its
	/// firmware version and which protocol-level capabilities it advertises.
	/// </summary>
	public static class AutopilotVersion
	{
		public const int Capabilities = 0;
		public const int Uid = 8;
		public const int FlightSwVersion = 16;
		public const int MiddlewareSwVersion = 20;
		public const int OsSwVersion = 24;
		public const int BoardVersion = 28;
		public const int VendorId = 32;
		public const int ProductId = 34;
		public const int FlightCustomVersion = 36;
		public const int FlightCustomVersionLength = 8;
		/// <summary>
		/// Each custom version is 8 bytes: 36 + 8 = 44 and 44 + 8 = 52.
		/// </summary>
		public const int MiddlewareCustomVersion = 44;
		public const int OsCustomVersion = 52;
		public const int OsCustomVersionLength = 8;
		/// <summary>
		/// This covers the fields up to OsCustomVersion: 52 + 8 = 60.
		/// </summary>
		public const int Length = 60;

		/// <summary>The board this software runs on.</summary>
		public const ushort ProductDock = 0x0001;
		/// <summary>The standalone flight controller without a main board.</summary>
		public const ushort ProductXfc01 = 0x0002;
		/// <summary>Supports FILE_TRANSFER_PROTOCOL.</summary>
		public const ulong CapabilityFtp = 1UL << 5;
	}

	/// <summary>COMMAND_ACK (msg 77, 3 octets).</summary>
	public static class CommandAck
	{
		public const int Command = 0;
		/// <summary>
		/// Result is the byte after the 2-byte command id. MavResult names its values.
		/// </summary>
		public const int Result = 2;
	}

	/// <summary>
	/// FILE_TRANSFER_PROTOCOL (msg 110, 254 octets). The FTP message and its payload
	/// share one buffer: every FTP field's offset is its position in the whole message.
	/// </summary>
	public static class FileTransferProtocol
	{
		public const int TargetNetwork = 0;
		public const int TargetSystem = 1;
		public const int TargetComponent = 2;
		/// <summary>
		/// The FTP payload follows the three addressing bytes: 3 + 251 = 254.
		/// </summary>
		public const int Payload = 3;
		public const int PayloadLength = 251;
		public const int Length = 254;

		// Fields of the 251-byte FTP payload, as offsets into the message.
		public const int SeqNumber = 3;
		public const int Session = 5;
		public const int Opcode = 6;
		public const int Size = 7;
		public const int ReqOpcode = 8;
		public const int BurstComplete = 9;
		public const int Padding = 10;
		/// <summary>
		/// Offset is a uint32 at 11-14, so Data starts at 15.
		/// </summary>
		public const int Offset = 11;
		public const int Data = 15;
		/// <summary>
		/// Data takes the rest of the message: 254 - 15 = 239.
		/// </summary>
		public const int DataLength = 239;
	}

	/// <summary>
	/// GPS_RAW_INT (msg 24, 30 octets). Latitude and longitude are WGS-84 degrees
	/// scaled by 1e7 and may be zero when there is no fix.
	/// </summary>
	public static class GpsRawInt
	{
		/// <summary>
		/// Latitude follows the 8-byte time_usec. Offsets 20-27 hold 2-byte fields that are not
		/// read here.
		/// </summary>
		public const int Latitude = 8;
		public const int Longitude = 12;
		public const int AltitudeMillimetres = 16;
		public const int FixType = 28;
		public const int SatellitesVisible = 29;
	}

	/// <summary>
	/// HEARTBEAT (msg 0, 9 octets). <c>custom_mode</c> is the autopilot's flight-mode
	/// number and is meaningful only when the enabled bit of <c>base_mode</c> is set.
	/// </summary>
	public static class Heartbeat
	{
		public const int CustomMode = 0;
		public const int Type = 4;
		public const int Autopilot = 5;
		public const int BaseMode = 6;
		public const int SystemStatus = 7;
		public const int MavlinkVersion = 8;
		public const int Length = 9;

		/// <summary>MAV_MODE_FLAG_SAFETY_ARMED.</summary>
		public const byte BaseModeArmed = 128;
		/// <summary>MAV_MODE_FLAG_CUSTOM_MODE_ENABLED.</summary>
		public const byte BaseModeCustomModeEnabled = 1;
	}

	/// <summary>
	/// LOCAL_POSITION_NED (msg 32, 28 octets). Metres and metres per second in the
	/// flight controller's local frame.
	/// </summary>
	public static class LocalPositionNed
	{
		public const int TimeBootMs = 0;
		public const int X = 4;
		public const int Y = 8;
		public const int Z = 12;
		public const int Vx = 16;
		public const int Vy = 20;
		public const int Vz = 24;
		public const int Length = 28;
	}

	/// <summary>
	/// LOG_DATA (msg 120, 97 octets): exactly 97 octets, with <c>count</c>
	/// (0-90) saying how many bytes of <c>data</c> are meaningful.
	/// </summary>
	public static class LogData
	{
		public const int Offset = 0;
		public const int Id = 4;
		public const int Count = 6;
		/// <summary>
		/// Only the first Count bytes of the 90 are meaningful; 7 + 90 = 97.
		/// </summary>
		public const int Data = 7;
		public const int DataLength = 90;
		public const int Length = 97;
	}

	/// <summary>LOG_ENTRY (msg 118, 14 octets).</summary>
	public static class LogEntry
	{
		public const int TimeUtc = 0;
		public const int Size = 4;
		/// <summary>
		/// Id and the two counts are uint16 values after the two uint32 fields.
		/// </summary>
		public const int Id = 8;
		public const int NumLogs = 10;
		public const int LastLogNum = 12;
		public const int Length = 14;
	}

	/// <summary>LOG_REQUEST_DATA (msg 119, 12 octets).</summary>
	public static class LogRequestData
	{
		/// <summary>
		/// The two uint32 fields come first, then the uint16 Id, then the two addressing bytes.
		/// </summary>
		public const int Offset = 0;
		public const int Count = 4;
		public const int Id = 8;
		public const int TargetSystem = 10;
		public const int TargetComponent = 11;
		public const int Length = 12;
	}

	/// <summary>LOG_REQUEST_LIST (msg 117, 6 octets).</summary>
	public static class LogRequestList
	{
		public const int Start = 0;
		public const int End = 2;
		public const int TargetSystem = 4;
		public const int TargetComponent = 5;
		public const int Length = 6;
	}

	/// <summary>
	/// The two-byte addressing tail that LOG_REQUEST_END (msg 122) and LOG_ERASE
	/// (msg 121) share.
	/// </summary>
	public static class LogTargetOnly
	{
		public const int TargetSystem = 0;
		public const int TargetComponent = 1;
		public const int Length = 2;
	}

	/// <summary>
	/// MAG_CAL_PROGRESS (msg 191, 27 octets): a compass calibration under way.
	/// Direction and completion are meaningful only where
	/// <c>completion_mask</c> says the corresponding position has been covered.
	/// </summary>
	public static class MagCalProgress
	{
		public const int DirectionX = 0;
		public const int DirectionY = 4;
		public const int DirectionZ = 8;
		public const int CompassId = 12;
		public const int CalMask = 13;
		public const int CalStatus = 14;
		public const int Attempt = 15;
		public const int CompletionPct = 16;
		public const int CompletionMask = 17;
		/// <summary>
		/// The mask holds 10 bytes from 17: 17 + 10 = 27.
		/// </summary>
		public const int CompletionMaskLength = 10;
		public const int Length = 27;
	}

	/// <summary>
	/// MAG_CAL_REPORT (msg 192, 44 octets): a finished compass calibration.
	/// <c>fitness</c> is the RMS error of the fit in milligauss.
	/// </summary>
	public static class MagCalReport
	{
		public const int Fitness = 0;
		public const int OfsX = 4;
		public const int OfsY = 8;
		public const int OfsZ = 12;
		/// <summary>
		/// Offsets 16-39 hold six further floats that are not read here.
		/// </summary>
		public const int CompassId = 40;
		public const int CalMask = 41;
		public const int CalStatus = 42;
		public const int Autosaved = 43;
		public const int Length = 44;
	}

	/// <summary>NAMED_VALUE_FLOAT (msg 251, 18 octets).</summary>
	public static class NamedValueFloat
	{
		public const int TimeBootMs = 0;
		public const int Value = 4;
		public const int Name = 8;
		/// <summary>
		/// A 10-character name has no terminator, so read at most NameLength bytes: 8 + 10 = 18.
		/// </summary>
		public const int NameLength = 10;
		public const int Length = 18;
	}

	/// <summary>PARAM_REQUEST_LIST (msg 21, 2 octets).</summary>
	public static class ParamRequestList
	{
		public const int TargetSystem = 0;
		public const int TargetComponent = 1;
		public const int Length = 2;
	}

	/// <summary>
	/// PARAM_REQUEST_READ (msg 20, 20 octets). With <c>param_index</c> set to -1
	/// (0xFFFF) the controller reads by name instead.
	/// </summary>
	public static class ParamRequestRead
	{
		/// <summary>
		/// Index is an int16. Its value -1, sent as 0xFFFF, selects reading by Id.
		/// </summary>
		public const int Index = 0;
		public const int TargetSystem = 2;
		public const int TargetComponent = 3;
		public const int Id = 4;
		public const int IdLength = 16;
		public const int Length = 20;
	}

	/// <summary>PARAM_SET (msg 23, 23 octets).</summary>
	public static class ParamSet
	{
		public const int Value = 0;
		public const int TargetSystem = 4;
		public const int TargetComponent = 5;
		public const int Id = 6;
		public const int IdLength = 16;
		/// <summary>
		/// Type follows the 16-byte Id: 6 + 16 = 22.
		/// </summary>
		public const int Type = 22;
		public const int Length = 23;
	}

	/// <summary>
	/// PARAM_VALUE (msg 22, 25 octets). A <c>param_index</c> of 65535 (0xFFFF)
	/// is the "no index" sentinel.
	/// </summary>
	public static class ParamValue
	{
		public const int Value = 0;
		public const int Count = 4;
		/// <summary>
		/// Count and Index are uint16 values after the 4-byte float.
		/// </summary>
		public const int Index = 6;
		public const int Id = 8;
		public const int IdLength = 16;
		public const int Type = 24;
		public const int Length = 25;
	}

	/// <summary>
	/// SCALED_IMU (msg 26, 22 octets). Accelerometer and gyro in milli-g and
	/// milliradians per second.
	/// </summary>
	public static class ScaledImu
	{
		public const int TimeBootMs = 0;
		/// <summary>
		/// Every field after the time is an int16, two bytes apart. ZMag at 20 ends at 22.
		/// </summary>
		public const int XAcc = 4;
		public const int YAcc = 6;
		public const int ZAcc = 8;
		public const int XGyro = 10;
		public const int YGyro = 12;
		public const int ZGyro = 14;
		public const int XMag = 16;
		public const int YMag = 18;
		public const int ZMag = 20;
	}

	/// <summary>
	/// SCALED_IMU2 (msg 116, 24 octets): the secondary IMU, same layout as
	/// <see cref="ScaledImu"/> plus the IMU temperature.
	/// </summary>
	public static class ScaledImu2
	{
		public const int TimeBootMs = 0;
		public const int XAcc = 4;
		public const int YAcc = 6;
		public const int ZAcc = 8;
		public const int XGyro = 10;
		public const int YGyro = 12;
		public const int ZGyro = 14;
		public const int XMag = 16;
		public const int YMag = 18;
		public const int ZMag = 20;
		/// <summary>
		/// The extension int16 follows ZMag: 22 + 2 = 24.
		/// </summary>
		public const int Temperature = 22;
		public const int Length = 24;
	}

	/// <summary>
	/// SCALED_PRESSURE (msg 29, 16 octets): absolute and differential pressure in
	/// hectopascals and the barometer's temperature in centidegrees Celsius.
	/// </summary>
	public static class ScaledPressure
	{
		public const int TimeBootMs = 0;
		public const int PressAbs = 4;
		public const int PressDiff = 8;
		public const int Temperature = 12;
		/// <summary>
		/// This extension int16 follows Temperature: 14 + 2 = 16.
		/// </summary>
		public const int TemperaturePressDiff = 14;
		public const int Length = 16;
	}

	/// <summary>
	/// STATUSTEXT (msg 253, 51 octets). <c>severity</c> follows MAV_SEVERITY;
	/// <c>text</c> is a null-terminated ASCII
	/// string of up to <see cref="TextLength"/> characters, so a full <c>text</c> has
	/// no terminator byte.
	/// </summary>
	public static class StatusText
	{
		public const int Severity = 0;
		/// <summary>
		/// Read at most TextLength bytes and stop at the first zero, since a full text has none.
		/// </summary>
		public const int Text = 1;
		public const int TextLength = 50;
		public const int Length = 51;
	}

	/// <summary>
	/// SYS_STATUS (msg 1, 39 octets). Battery: millivolts, ten milliamps (-1 when
	/// unknown) and a 0-100 percentage (-1 when unknown).
	/// </summary>
	public static class SysStatus
	{
		/// <summary>
		/// Three uint32 bitmasks whose bits FcSensor names.
		/// </summary>
		public const int SensorsPresent = 0;
		public const int SensorsEnabled = 4;
		public const int SensorsHealth = 8;
		public const int Load = 12;
		public const int VoltageBattery = 14;
		/// <summary>
		/// This is an int16 in units of 10 mA, so 150 means 1.5 A.
		/// </summary>
		public const int CurrentBattery = 16;
		/// <summary>
		/// BatteryRemaining is an int8, so -1 arrives as the byte 0xFF.
		/// </summary>
		public const int BatteryRemaining = 30;
	}

	/// <summary>VFR_HUD (msg 74, 20 octets).</summary>
	public static class VfrHud
	{
		public const int Airspeed = 0;
		public const int GroundSpeed = 4;
		public const int Altitude = 8;
		public const int Climb = 12;
		/// <summary>
		/// Heading is an int16 after four floats; Throttle is a uint16 at 18.
		/// </summary>
		public const int Heading = 16;
		public const int Throttle = 18;
	}

	/// <summary>
	/// VIBRATION (msg 241, 32 octets). The X/Y/Z offsets are the per-axis vibration
	/// levels; the accelerometer clipping counters are packed after them and are not
	/// read here.
	/// </summary>
	public static class Vibration
	{
		public const int TimeUsec = 0;
		/// <summary>
		/// X follows the 8-byte time_usec. The clipping counters start at 16 + 4 = 20.
		/// </summary>
		public const int X = 8;
		public const int Y = 12;
		public const int Z = 16;
		public const int Length = 32;
	}
}
