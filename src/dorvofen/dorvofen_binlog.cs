/*
 * Protocol buffer contracts, mapped with protobuf-net, for log configuration and captured events.
 * Log describes one configured source with an id, limit, type, source name and regex filter, and
 * LogConfig carries a list of them. LogEvent is one captured record, LogMessage groups events
 * under an int log value, and LogUpload groups messages. The ProtoMember numbers, not property
 * names or declaration order, define the wire format, so changing one breaks reading data written
 * earlier. Each class implements IExtensible, so unknown fields read from newer data are kept and
 * written back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ProtoBuf;

namespace dorvofen
{
	/// <summary>
	/// A property whose value equals its DefaultValue is not written. A zero id or limit and an
	/// empty source or filter are therefore absent on the wire and read back as those defaults.
	/// </summary>
	[global::System.Serializable, ProtoContract(Name=@"Log")]
	public class Log : global::ProtoBuf.IExtensible, global::System.ICloneable
	{
		private int _id;
		private int _limit;
		/// <summary>
		/// Stays EVENTLOG, value 0, when never set.
		/// </summary>
		private Log.Type _type;
		private global::ProtoBuf.IExtension extensionObject;
		private string _source = @"";
		/// <summary>
		/// Starts empty, so an unset filter makes DoesStringMatch accept every event.
		/// </summary>
		private string _filter = @"";

		public Log()
		{}

		public Log(int id, int limit, Log.Type type)
		{
			_id = id;
			_limit = limit;
			_type = type;
		}

		[global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
		[DefaultValue(default(int))]
		public int id
		{
			get { return _id; }
			set { _id = value; }
		}

		[global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"limit", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
		[DefaultValue(default(int))]
		public int limit
		{
			get { return _limit; }
			set { _limit = value; }
		}

		[global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"type", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
		[DefaultValue(Log.Type.EVENTLOG)]
		public Log.Type type
		{
			get { return _type; }
			set { _type = value; }
		}

		[global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"source", DataFormat = global::ProtoBuf.DataFormat.Default)]
		[DefaultValue("")]
		public string source
		{
			get { return _source; }
			set { _source = value; }
		}

		[global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"filter", DataFormat = global::ProtoBuf.DataFormat.Default)]
		[DefaultValue("")]
		public string filter
		{
			get { return _filter; }
			set { _filter = value; }
		}

		/// <summary>
		/// Copies the five contract fields into a new Log. The extension object is not copied, so
		/// unknown fields kept from deserializing are missing in the clone. Callers must cast the
		/// object result.
		/// </summary>
		public object Clone()
		{
			return new Log
			{
				id = this.id,
				limit = this.limit,
				type = this.type,
				source = this.source,
				filter = this.filter
			};
		}

		/// <summary>
		/// Creates the store for unknown fields on demand when protobuf-net asks with
		/// createIfMissing true.
		/// </summary>
		IExtension IExtensible.GetExtensionObject( bool createIfMissing )
			=> Extensible.GetExtensionObject(ref extensionObject, createIfMissing);

		/// <summary>
		/// The explicit numbers, with gaps before 50 and 100, are what goes on the wire. A
		/// renumbered member would read older data as a different type.
		/// </summary>
		[global::ProtoBuf.ProtoContract(Name=@"Type")]
		public enum Type
		{
			[global::ProtoBuf.ProtoEnum(Name=@"EVENTLOG", Value=0)]
			EVENTLOG = 0,
			[global::ProtoBuf.ProtoEnum(Name=@"SYSLOG", Value=1)]
			SYSLOG = 1,
			[global::ProtoBuf.ProtoEnum(Name=@"FILE", Value=2)]
			FILE = 2,
			[global::ProtoBuf.ProtoEnum(Name = @"AFEVENT", Value = 50)]
			AFEVENT = 50,
			[global::ProtoBuf.ProtoEnum(Name = @"AFSQL", Value = 51)]
			AFSQL = 51,
			[global::ProtoBuf.ProtoEnum(Name = @"AFURL", Value = 52)]
			AFURL = 52,
			[global::ProtoBuf.ProtoEnum(Name = @"ISE1_TXN_LOG", Value = 100)]
			ISE1_TXN_LOG = 100,
			[global::ProtoBuf.ProtoEnum(Name = @"ISE2_TXN_LOG", Value = 101)]
			ISE2_TXN_LOG = 101,
			[global::ProtoBuf.ProtoEnum(Name = @"ISE3_TXN_LOG", Value = 102)]
			ISE3_TXN_LOG = 102
		}

	}

	[global::System.Serializable, ProtoContract(Name=@"LogConfig")]
	public class LogConfig : global::ProtoBuf.IExtensible
	{
		/// <summary>
		/// Get-only and never null; protobuf-net appends deserialized entries to this existing
		/// list.
		/// </summary>
		private readonly global::System.Collections.Generic.List<Log> _logs = new global::System.Collections.Generic.List<Log>();
		[global::ProtoBuf.ProtoMember(1, Name=@"logs", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public global::System.Collections.Generic.List<Log> logs
		{
			get { return _logs; }
		}

		private global::ProtoBuf.IExtension extensionObject;
		IExtension IExtensible.GetExtensionObject( bool createIfMissing )
			=> Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
	}

	[global::System.Serializable, ProtoContract(Name=@"LogEvent")]
	public class LogEvent : global::ProtoBuf.IExtensible
	{
		private string _data = @"";
		[global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"data", DataFormat = global::ProtoBuf.DataFormat.Default)]
		[global::System.ComponentModel.DefaultValue("")]
		public string data
		{
			get { return _data; }
			set { _data = value; }
		}
		/// <summary>
		/// INFO is value 0, so it is the severity omitted from the wire.
		/// </summary>
		private LogEvent.Severity _severity = LogEvent.Severity.INFO;
		[global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"severity", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
		[global::System.ComponentModel.DefaultValue(LogEvent.Severity.INFO)]
		public LogEvent.Severity severity
		{
			get { return _severity; }
			set { _severity = value; }
		}
		private uint _time = default(uint);
		/// <summary>
		/// FixedSize encodes this as fixed32, always four bytes, holding Unix seconds as
		/// FilterEvent sets them.
		/// </summary>
		[global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"time", DataFormat = global::ProtoBuf.DataFormat.FixedSize)]
		[global::System.ComponentModel.DefaultValue(default(uint))]
		public uint time
		{
			get { return _time; }
			set { _time = value; }
		}
		private string _name = "";
		[global::ProtoBuf.ProtoMember(4, IsRequired = false, Name = @"name", DataFormat = global::ProtoBuf.DataFormat.Default)]
		[global::System.ComponentModel.DefaultValue("")]
		public string name
		{
			get { return _name; }
			set { _name = value; }
		}
		/// <summary>
		/// Remains empty unless set elsewhere; FilterEvent fills only data, severity, time and
		/// name.
		/// </summary>
		private string _classifier = "";
		[global::ProtoBuf.ProtoMember(5, IsRequired = false, Name = @"classifier", DataFormat = global::ProtoBuf.DataFormat.Default)]
		[global::System.ComponentModel.DefaultValue("")]
		public string classifier
		{
			get { return _classifier; }
			set { _classifier = value; }
		}
		private global::ProtoBuf.IExtension extensionObject;
		IExtension IExtensible.GetExtensionObject( bool createIfMissing )
			=> Extensible.GetExtensionObject(ref extensionObject, createIfMissing);

		/// <summary>
		/// Numeric order does not follow seriousness: CRITICAL is 2 and ERROR is 3, so compare by
		/// member, not by value.
		/// </summary>
		[global::ProtoBuf.ProtoContract(Name=@"Severity")]
		public enum Severity
		{
			
			[global::ProtoBuf.ProtoEnum(Name=@"INFO", Value=0)]
			INFO = 0,
			[global::ProtoBuf.ProtoEnum(Name=@"WARNING", Value=1)]
			WARNING = 1,
			[global::ProtoBuf.ProtoEnum(Name=@"CRITICAL", Value=2)]
			CRITICAL = 2,
			[global::ProtoBuf.ProtoEnum(Name=@"ERROR", Value=3)]
			ERROR = 3
		}

	}

	[global::System.Serializable, ProtoContract(Name=@"LogMessage")]
	public class LogMessage : global::ProtoBuf.IExtensible
	{
		private readonly global::System.Collections.Generic.List<LogEvent> _events = new global::System.Collections.Generic.List<LogEvent>();
		/// <summary>
		/// Field 2 is declared before field 1; only the numbers decide the encoding.
		/// </summary>
		[global::ProtoBuf.ProtoMember(2, Name=@"events", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public global::System.Collections.Generic.List<LogEvent> events
		{
			get { return _events; }
		}
	
		private int _log;
		[global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"log", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
		[global::System.ComponentModel.DefaultValue(default(int))]
		public int log
		{
			get { return _log; }
			set { _log = value; }
		}
		private global::ProtoBuf.IExtension extensionObject;
		IExtension IExtensible.GetExtensionObject( bool createIfMissing )
			=> Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
	}

	[global::System.Serializable, ProtoContract(Name=@"LogUpload")]
	public class LogUpload : global::ProtoBuf.IExtensible
	{
		/// <summary>
		/// Same get-only list pattern as LogConfig, appended to during deserialization.
		/// </summary>
		private readonly global::System.Collections.Generic.List<LogMessage> _messages = new global::System.Collections.Generic.List<LogMessage>();
		[global::ProtoBuf.ProtoMember(1, Name=@"messages", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public global::System.Collections.Generic.List<LogMessage> messages
		{
			get { return _messages; }
		}

		private global::ProtoBuf.IExtension extensionObject;
		IExtension IExtensible.GetExtensionObject( bool createIfMissing )
			=> Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
	}
}
