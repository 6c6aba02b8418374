// A stand-in for SQL Server, which these machines lack. It listens on the loopback address at the
// port given on its command line, speaks just enough TDS for System.Data.SqlClient, and hands each
// statement to MariaDB through MySqlConnector, which does the real work.
namespace SqlServer
{
	using System;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;
	using System.Threading;
	using System.Data;
	using System.Collections.Generic;
	using System.Text.RegularExpressions;
	using MySqlConnector;

	public class Program
	{
		public static void Main(string[] args)
		{
			TcpListener listener=new TcpListener(IPAddress.Loopback,int.Parse(args[0]));
			listener.Start();
			while (true)
			{
				Session session=new Session(listener.AcceptTcpClient().GetStream());
				new Thread(session.Run).Start();
			}
		}
	}

	/// <summary>One client connection and the MariaDB connection on this machine opened with its login.</summary>
	public class Session
	{
		// PRELOGIN answer: VERSION, ENCRYPTION (not supported), INSTOPT, MARS, then their values.
		static readonly byte[] PreLogin={0,0,21,0,6, 1,0,27,0,1, 2,0,28,0,1, 4,0,29,0,1, 0xFF, 9,0,0,0,0,0, 2, 0, 0};

		// Kinds of column with a nullable TDS type (with a length) and a fixed-length one; their size.
		const string FixedKinds="bilft";
		static readonly byte[] Collation={9,4,0xD0,0,0x34};
		static readonly byte[] NullableTypes={0x68,0x26,0x26,0x6D,0x6F},FixedTypes={0x32,0x38,0x7F,0x3E,0x3D},Sizes={1,4,8,8,8};

		Stream stream;
		MySqlConnection db;

		public Session(Stream stream)
		{
			this.stream=stream;
		}

		public void Run()
		{
			try
			{
				while (true)
				{
					int type;
					byte[] data=Receive(out type);
					MemoryStream m=new MemoryStream();
					BinaryWriter w=new BinaryWriter(m);
					switch (type)
					{
						case 0x12: w.Write(PreLogin); break;
						case 0x10: Login(data,w); break;
						case 0x03: Rpc(data,w); break;
						case 0x01:
							// SQLBatch: ALL_HEADERS, whose first DWORD is its length, then the text.
							int i=BitConverter.ToInt32(data,0);
							Execute(Encoding.Unicode.GetString(data,i,data.Length-i),new List<MySqlParameter>(),w);
							break;
						default: Done(w,0,0); break;
					}
					Send(m.ToArray());
				}
			}
			catch (IOException)
			{
			}
			finally
			{
				stream.Close();
				if (db!=null)
				{
					db.Close();
				}
			}
		}

		byte[] Receive(out int type)
		{
			MemoryStream data=new MemoryStream();
			byte[] header;
			do
			{
				header=ReadBytes(8);
				type=header[0];
				byte[] b=ReadBytes((header[2]<<8 | header[3])-8);
				data.Write(b,0,b.Length);
			} while ((header[1]&1)==0);
			return data.ToArray();
		}

		byte[] ReadBytes(int n)
		{
			byte[] b=new byte[n];
			for (int i=0,r;i<n;i+=r)
			{
				r=stream.Read(b,i,n-i);
				if (r==0)
				{
					throw new EndOfStreamException();
				}
			}
			return b;
		}

		/// <summary>Sends a message in packets of at most 4096 bytes, the last one marked.</summary>
		void Send(byte[] data)
		{
			int o=0;
			do
			{
				int n=Math.Min(4088,data.Length-o);
				byte[] header={4,(byte)(o+n==data.Length ? 1 : 0),(byte)((n+8)>>8),(byte)(n+8),0,0,1,0};
				stream.Write(header,0,8);
				stream.Write(data,o,n);
				o+=n;
			} while (o<data.Length);
		}

		void Login(byte[] d,BinaryWriter w)
		{
			MySqlConnectionStringBuilder cs=new MySqlConnectionStringBuilder();
			cs.Server="localhost";
			cs.UserID=LoginField(d,40,false);
			cs.Password=LoginField(d,44,true);
			cs.Database=LoginField(d,68,false);
			try
			{
				db=new MySqlConnection(cs.ConnectionString);
				db.Open();
			}
			catch (MySqlException e)
			{
				Error(w,18456,e.Message);
				return;
			}
			Token(w,0xE3,new byte[] {1},Text(cs.Database),Text(cs.Database));
			Token(w,0xE3,new byte[] {7,5},Collation,new byte[] {0});
			Token(w,0xE3,new byte[] {4},Text("4096"),Text("4096"));
			Token(w,0xAD,new byte[] {1,0x74,0,0,4},Text("SqlServer stand-in"),new byte[] {1,0,0,0});
			Done(w,0,0);
		}

		/// <summary>A LOGIN7 string from its offset/length pair at the given position.</summary>
		static string LoginField(byte[] d,int at,bool password)
		{
			int offset=BitConverter.ToUInt16(d,at),length=BitConverter.ToUInt16(d,at+2)*2;
			byte[] b=new byte[length];
			for (int i=0;i<length;i++)
			{
				int c=d[offset+i];
				if (password)
				{
					// The client swapped each byte's nibbles, then XORed it with 0xA5.
					c^=0xA5;
					c=(c<<4 | c>>4)&0xFF;
				}
				b[i]=(byte)c;
			}
			return Encoding.Unicode.GetString(b);
		}

		/// <summary>sp_executesql: the statement, its declarations, then the named values.</summary>
		void Rpc(byte[] d,BinaryWriter w)
		{
			int i=BitConverter.ToInt32(d,0)+6;
			List<MySqlParameter> parameters=new List<MySqlParameter>();
			while (i<d.Length)
			{
				string name=Encoding.Unicode.GetString(d,i+1,d[i]*2);
				i+=d[i]*2+2;
				// nvarchar TYPE_INFO: 0xE7, maximum length, collation.
				bool plp=BitConverter.ToUInt16(d,i+1)==0xFFFF;
				i+=8;
				MemoryStream value=new MemoryStream();
				bool isNull;
				if (plp)
				{
					isNull=BitConverter.ToInt64(d,i)==-1;
					i+=8;
					for (int n;!isNull && (n=BitConverter.ToInt32(d,i))!=0;i+=n)
					{
						value.Write(d,i+=4,n);
					}
					i+=isNull ? 0 : 4;
				}
				else
				{
					int n=BitConverter.ToUInt16(d,i);
					isNull=n==0xFFFF;
					value.Write(d,i+2,isNull ? 0 : n);
					i+=isNull ? 2 : n+2;
				}
				parameters.Add(new MySqlParameter(name,isNull ? null : Encoding.Unicode.GetString(value.ToArray())));
			}
			string sql=(string)parameters[0].Value;
			parameters.RemoveRange(0,2);
			Execute(sql,parameters,w);
		}

		/// <summary>
		/// Runs a statement on MariaDB: EXEC becomes CALL and [name] `name`, and under SET FMTONLY ON
		/// the statement runs in a transaction that is rolled back and only the column metadata is
		/// answered.
		/// </summary>
		void Execute(string sql,List<MySqlParameter> parameters,BinaryWriter w)
		{
			bool schemaOnly=sql.Contains("SET FMTONLY ON");
			sql=Regex.Replace(sql,@"SET FMTONLY O(N|FF);","").Replace('[','`').Replace(']','`').Trim().TrimEnd(';');
			sql=Regex.Replace(sql,@"^EXEC(UTE)?\s+(\S+)\s*(.*)$","CALL $2($3)",RegexOptions.IgnoreCase | RegexOptions.Singleline);
			MySqlTransaction tx=schemaOnly ? db.BeginTransaction() : null;
			try
			{
				MySqlCommand cmd=new MySqlCommand(sql,db,tx);
				cmd.Parameters.AddRange(parameters.ToArray());
				using (MySqlDataReader r=cmd.ExecuteReader())
				{
					do
					{
						if (r.FieldCount>0)
						{
							Result(r,schemaOnly,w);
						}
					} while (r.NextResult());
				}
				Done(w,0,0);
			}
			catch (MySqlException e)
			{
				Error(w,e.Number,e.Message);
			}
			finally
			{
				if (tx!=null)
				{
					tx.Rollback();
				}
			}
		}

		/// <summary>COLMETADATA, a ROW per row, then DONE with more results to follow.</summary>
		void Result(MySqlDataReader r,bool schemaOnly,BinaryWriter w)
		{
			DataTable schema=r.GetSchemaTable();
			char[] kinds=new char[r.FieldCount];
			w.Write((byte)0x81);
			w.Write((ushort)r.FieldCount);
			for (int i=0;i<r.FieldCount;i++)
			{
				DataRow column=schema.Rows[i];
				TypeCode code=Type.GetTypeCode(r.GetFieldType(i));
				kinds[i]=code==TypeCode.Boolean || r.GetDataTypeName(i)=="BIT" ? 'b'
					: code>=TypeCode.SByte && code<=TypeCode.Int32 ? 'i'
					: code>=TypeCode.UInt32 && code<=TypeCode.UInt64 ? 'l'
					: code==TypeCode.Single || code==TypeCode.Double ? 'f'
					: code==TypeCode.Decimal ? 'd'
					: code==TypeCode.DateTime ? 't' : 's';
				bool nullable=(bool)column["AllowDBNull"];
				int k=FixedKinds.IndexOf(kinds[i]);
				w.Write(0);
				w.Write((ushort)((nullable ? 0x01 : 0) | ((bool)column["IsAutoIncrement"] ? 0x10 : 0)));
				if (k>=0)
				{
					// SqlClient reads a column that is not nullable as of the fixed-length type.
					w.Write(nullable ? new byte[] {NullableTypes[k],Sizes[k]} : new byte[] {FixedTypes[k]});
					kinds[i]=nullable ? kinds[i] : char.ToUpper(kinds[i]);
				}
				else if (kinds[i]=='d')
				{
					w.Write(new byte[] {0x6A,17,Convert.ToByte(column["NumericPrecision"]),Convert.ToByte(column["NumericScale"])});
				}
				else
				{
					int size=Convert.ToInt32(column["ColumnSize"]);
					kinds[i]=size>0 && size<=4000 ? 's' : 'm';
					w.Write((byte)0xE7);
					w.Write((ushort)(kinds[i]=='s' ? size*2 : 0xFFFF));
					w.Write(Collation);
				}
				w.Write(Text(r.GetName(i)));
			}
			int rows=0;
			for (;!schemaOnly && r.Read();rows++)
			{
				w.Write((byte)0xD1);
				for (int i=0;i<r.FieldCount;i++)
				{
					Value(w,kinds[i],r.GetValue(i),Convert.ToInt32(schema.Rows[i]["NumericScale"] is DBNull ? 0 : schema.Rows[i]["NumericScale"]));
				}
			}
			Done(w,0x11,rows);
		}

		static void Value(BinaryWriter w,char kind,object v,int scale)
		{
			bool isNull=v is DBNull;
			if (kind=='s' || kind=='m')
			{
				byte[] b=isNull ? new byte[0] : Encoding.Unicode.GetBytes(Convert.ToString(v));
				if (kind=='s')
				{
					w.Write((ushort)(isNull ? 0xFFFF : b.Length));
					w.Write(b);
				}
				else if (isNull)
				{
					w.Write(-1L);
				}
				else
				{
					// PLP: total length, one chunk, terminator.
					w.Write((long)b.Length);
					w.Write(b.Length);
					w.Write(b);
					w.Write(0);
				}
				return;
			}
			if (isNull)
			{
				w.Write((byte)0);
				return;
			}
			int k=FixedKinds.IndexOf(kind);
			if (k>=0)
			{
				w.Write(Sizes[k]);
			}
			switch (char.ToLower(kind))
			{
				case 'b': w.Write(Convert.ToBoolean(v)); break;
				case 'i': w.Write(Convert.ToInt32(v)); break;
				case 'l': w.Write(Convert.ToInt64(v)); break;
				case 'f': w.Write(Convert.ToDouble(v)); break;
				case 't':
					// Days since 1900-01-01 and 1/300 seconds since midnight.
					DateTime t=Convert.ToDateTime(v);
					w.Write((t.Date-new DateTime(1900,1,1)).Days);
					w.Write((int)(t.TimeOfDay.Ticks*300/TimeSpan.TicksPerSecond));
					break;
				case 'd':
					// Sign, then the value times 10^scale as a 16-byte integer.
					decimal x=Math.Round(Convert.ToDecimal(v)*(decimal)Math.Pow(10,scale));
					int[] bits=decimal.GetBits(x);
					w.Write((byte)17);
					w.Write((byte)(x<0 ? 0 : 1));
					w.Write(bits[0]);
					w.Write(bits[1]);
					w.Write(bits[2]);
					w.Write(0);
					break;
			}
		}

		void Error(BinaryWriter w,int number,string message)
		{
			byte[] m=Encoding.Unicode.GetBytes(message);
			Token(w,0xAA,BitConverter.GetBytes(number),new byte[] {1,16},BitConverter.GetBytes((ushort)message.Length),m,Text("SqlServer stand-in"),Text(""),new byte[4]);
			Done(w,0x02,0);
		}

		static void Done(BinaryWriter w,int status,long rows)
		{
			w.Write((byte)0xFD);
			w.Write((ushort)status);
			w.Write((ushort)0);
			w.Write(rows);
		}

		static void Token(BinaryWriter w,byte token,params byte[][] parts)
		{
			MemoryStream body=new MemoryStream();
			foreach (byte[] part in parts)
			{
				body.Write(part,0,part.Length);
			}
			w.Write(token);
			w.Write((ushort)body.Length);
			w.Write(body.ToArray());
		}

		/// <summary>B_VARCHAR: a length in characters, then UTF-16LE.</summary>
		static byte[] Text(string s)
		{
			byte[] b=new byte[s.Length*2+1];
			b[0]=(byte)s.Length;
			Encoding.Unicode.GetBytes(s,0,s.Length,b,1);
			return b;
		}
	}
}
