namespace Fenbetix.Core.Mavlink {
	/// <summary>The MAV_RESULT wire constants the dialect names.</summary>
	public enum MavResult : byte {
		/// <summary>
		/// These values are the wire byte, so they must not be renumbered.
		/// </summary>
		Accepted = 0,
		TemporarilyRejected = 1,
		Denied = 2,
		Unsupported = 3,
		Failed = 4,
		InProgress = 5,
	}

	/// <summary>The subset of the ardupilotmega dialect FENBETIX acts on.</summary>
	public static class MavCommands {
		// MAV_CMD_DO_MOTOR_TEST.
		public const ushort DoMotorTest = 209;

		// MAV_CMD_REQUEST_MESSAGE.
		public const ushort RequestMessage = 512;

		// MAV_CMD_PREFLIGHT_CALIBRATION.
		public const ushort PreflightCalibration = 241;

		// MAV_CMD_PREFLIGHT_STORAGE and MAV_CMD_PREFLIGHT_REBOOT_SHUTDOWN.
		public const ushort PreflightStorage = 245;
		/// <summary>
		/// These are wire command ids, so each value must match the dialect exactly.
		/// </summary>
		public const ushort PreflightRebootShutdown = 246;

		// The ardupilotmega compass calibration commands. ACCEPT and CANCEL answer
		// with COMMAND_ACK.
		public const ushort DoStartMagCal = 42424;
		/// <summary>
		/// ACCEPT and CANCEL follow START by one each: 42424, 42425, 42426.
		/// </summary>
		public const ushort DoAcceptMagCal = 42425;
		public const ushort DoCancelMagCal = 42426;
	}

	/// <summary>MAV_FTP_OPCODE, the opcode of a FILE_TRANSFER_PROTOCOL request.</summary>
	public enum MavFtpOpcode : byte {
		/// <summary>
		/// The values are the opcode byte on the wire. Requests run 1 to 15 without gaps.
		/// </summary>
		None = 0,
		TerminateSession = 1,
		ResetSessions = 2,
		ListDirectory = 3,
		OpenFileRO = 4,
		ReadFile = 5,
		CreateFile = 6,
		WriteFile = 7,
		RemoveFile = 8,
		CreateDirectory = 9,
		RemoveDirectory = 10,
		OpenFileWO = 11,
		TruncateFile = 12,
		Rename = 13,
		CalcFileCrc32 = 14,
		BurstReadFile = 15,
		/// <summary>
		/// Replies set the top bit, 128 and 129, which keeps them apart from every request opcode.
		/// </summary>
		Ack = 128,
		Nak = 129,
	}

	/// <summary>MAV_FTP_ERR, naming the failure code of a NAK.</summary>
	public enum MavFtpError : byte {
		/// <summary>
		/// The values are the error byte a NAK carries, so they must not be renumbered.
		/// </summary>
		None = 0,
		/// <summary>Generic failure.</summary>
		Fail = 1,
		/// <summary>A failure that carries an errno explaining it.</summary>
		FailErrno = 2,
		InvalidDataSize = 3,
		InvalidSession = 4,
		NoSessionsAvailable = 5,
		EndOfFile = 6,
		UnknownCommand = 7,
		FileExists = 8,
		FileProtected = 9,
		FileNotFound = 10,
	}

	/// <summary>The ardupilotmega message-id numbers FENBETIX binds to.</summary>
	public static class MavlinkMessageIds {
		/// <summary>
		/// These are uint because MAVLink 2 message ids are 24 bits wide, which is too wide for a
		/// ushort.
		/// </summary>
		public const uint Heartbeat = 0;
		public const uint SysStatus = 1;
		public const uint ParamRequestRead = 20;
		public const uint ParamRequestList = 21;
		public const uint ParamValue = 22;
		public const uint ParamSet = 23;
		public const uint GpsRawInt = 24;
		public const uint ScaledImu = 26;
		public const uint ScaledPressure = 29;
		public const uint Attitude = 30;
		public const uint LocalPositionNed = 32;
		public const uint ServoOutputRaw = 36;
		public const uint RcChannels = 65;
		public const uint VfrHud = 74;
		public const uint CommandLong = 76;
		public const uint CommandAck = 77;
		public const uint FileTransferProtocol = 110;
		public const uint ScaledImu2 = 116;
		public const uint LogRequestList = 117;
		public const uint LogEntry = 118;
		public const uint LogRequestData = 119;
		public const uint LogData = 120;
		public const uint LogErase = 121;
		public const uint LogRequestEnd = 122;
		public const uint AutopilotVersion = 148;
		public const uint MagCalProgress = 191;
		public const uint MagCalReport = 192;
		public const uint Vibration = 241;
		public const uint NamedValueFloat = 251;
		public const uint StatusText = 253;
	}
}
