/*
 * Decodes one captured Modbus frame (slave byte, function byte, payload, two trailing CRC bytes)
 * into a ModbusFrame or a subclass chosen by function and shape, with a readable text of its
 * payload. Parse reads slave and function, then builds the matching subclass through the copy
 * constructor and fills in addresses, counts and values. Names come from the device configuration,
 * matched by slave address, job type and offset. A read response carries no start address, so it
 * is only interpreted when the frame parsed just before it was a read request from the same slave,
 * and callers must feed frames in order. The CRC check runs last.
 */
using ModbusDriver2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;

namespace ModbusApp2
{
	/// <summary>
	/// Base frame holding the fields common to every function; Parse returns either this or a
	/// subclass with decoded address and count fields.
	/// </summary>
	public class ModbusFrame
	{
		public int Id { get; set; }
		public DateTime ReceptionDate { get; set; }
		
		/// <summary>
		/// Starts as None; Parse overwrites it with the first problem found, and a non-None value
		/// other than CRC means decoding stopped early.
		/// </summary>
		public ModbusFrameError Error { get; set; }
		/// <summary>
		/// Set only for exception responses, from the byte after the function code.
		/// </summary>
		public byte? ExceptionCode { get; set; }

		public byte? Slave { get; set; }

		/// <summary>
		/// Holds the function byte as received, so an exception response keeps its high bit (e.g.
		/// 0x83 stays 131).
		/// </summary>
		public int? Function { get; set; }

		/// <summary>
		/// The last two bytes of the frame exactly as received, compared against ExpectedCRC.
		/// </summary>
		public byte[] CRC { get; set; }

		/// <summary>
		/// CRC computed over everything but the last two bytes, stored low byte first to match the
		/// wire order of CRC.
		/// </summary>
		public byte[] ExpectedCRC { get; set; }

		public byte[] RawData { get; set; }

		/// <summary>
		/// True for requests and false for responses. It stays null for single writes and
		/// unrecognised frames, because a single-write request and its echoed response have the
		/// same layout.
		/// </summary>
		public bool? IsRequest { get; set; }

		public byte[] RawPayload { get; set; }

		/// <summary>
		/// Multi-line text of decoded values. It stays null when nothing could be interpreted, e.g.
		/// a read response with no matching previous request.
		/// </summary>
		public string InterpretedPayload;

		public ModbusFrame()
		{
			this.Error = ModbusFrameError.None;
		}

		/// <summary>
		/// Copies only Error, Slave, Function, CRC, IsRequest and RawData; Id, ReceptionDate,
		/// ExceptionCode, RawPayload, ExpectedCRC and InterpretedPayload are not carried over.
		/// Arrays are shared by reference, so this must run after the fields it should inherit are
		/// set.
		/// </summary>
		public ModbusFrame(ModbusFrame template)
		{
			this.Error = template.Error;
			this.Slave = template.Slave;
			this.Function = template.Function;
			this.CRC = template.CRC;
			this.IsRequest = template.IsRequest;
			this.RawData = template.RawData;
		}

		/// <summary>
		/// prevFrame is the frame parsed just before this one and may be null; it is only consulted
		/// for read responses. Too-short input is reported through Error rather than thrown.
		/// </summary>
		public static ModbusFrame Parse(byte[] data, DeviceConfig config, ModbusFrame prevFrame)
		{
			// Only checked in debug builds; release builds parse regardless of the version.
			Debug.Assert(config.DeviceSoftwareVersion >= 5);

			ModbusFrame frame = new ModbusFrame();
			frame.RawData = data;

			try
			{
				// An empty array throws here and ends up as a FrameLength error.
				frame.Slave = data[0];
				frame.Function = data[1];
				if (!Enum.IsDefined(typeof(ModbusFunction), frame.Function))
				{
					frame.Error = ModbusFrameError.UnknownFunction;
					// An unknown function code of 128 or more whose low seven bits name a known
					// function is an exception response, e.g. 0x83 maps back to 0x03. These frames
					// return before the CRC check.
					if (frame.Function >= 128 && Enum.IsDefined(typeof(ModbusFunction), frame.Function - 128))
					{
						frame.Error = ModbusFrameError.ResponseException;
						frame.IsRequest = false;
						frame.ExceptionCode = data[2];
					}
					return frame;
				}
				// Deferred query: each FirstOrDefault below re-runs it and rebuilds the anonymous
				// items, pairing every configured value with its job and that job's slave.
				var configValuesEnum = from x in config.Values
									   select new
									   {
										   Slave = config.Slaves[config.Jobs[x.JobIndex].SlaveIndex],
										   Job = config.Jobs[x.JobIndex] as DeviceConfig_Job_v2,
										   Definition = x
									   };

				// Turns the already validated int back into the enum so the switch can match it.
				switch ((ModbusFunction)Enum.ToObject(typeof(ModbusFunction), frame.Function))
				{
					case ModbusFunction.WriteSingleOutputBit:
						{
							ModbusWriteBitFrame f = new ModbusWriteBitFrame(frame);
							frame = f;
							// Bytes 2–3 are the big-endian coil address.
							f.OutputAddress = BitConverter.ToUInt16(Endian.Convert(Endianness.Big, Endianness.Native, data.Skip(2).Take(2).ToArray()), 0);
							f.RawPayload = data.Skip(2).Take(2 + 2).ToArray();
							// Any non-zero 16-bit value counts as on.
							f.Value = BitConverter.ToUInt16(Endian.Convert(Endianness.Big, Endianness.Native, f.RawPayload.Skip(2).ToArray()), 0) != 0x0000;
							// A name is used only when a configured coil exists on this slave at
							// exactly this address; otherwise a generic "Coil" line is written.
							var defInfo = configValuesEnum.FirstOrDefault(x => x.Slave.Address == f.Slave.Value && x.Job.Type == JobType.Coil && x.Definition.Offset == f.OutputAddress)?.Definition as DeviceConfig_Value_v2;
							if (defInfo != null)
							{
								f.InterpretedPayload = defInfo.Name + " -> " + defInfo.PostprocessValue(f.Value);
							}
							else
							{
								f.InterpretedPayload = string.Format("Coil {0} -> {1}", f.OutputAddress, f.Value);
							}
							// Set after the copy, unlike the other branches, because request and
							// response cannot be told apart for a single write.
							f.IsRequest = null;
							break;
						}

					case ModbusFunction.WriteSingleRegister:
						{
							frame.IsRequest = null;
							ModbusWrite16bitFrame f = new ModbusWrite16bitFrame(frame);
							frame = f;
							f.OutputAddress = BitConverter.ToUInt16(Endian.Convert(Endianness.Big, Endianness.Native, data.Skip(2).Take(2).ToArray()), 0);
							// Bytes 4–5 are the register value, shown as an unsigned number with
							// no data-type conversion.
							f.Value = BitConverter.ToUInt16(Endian.Convert(Endianness.Big, Endianness.Native, data.Skip(4).Take(2).ToArray()), 0);
							f.RawPayload = data.Skip(2).Take(2 + 2).ToArray();
							var defInfo = configValuesEnum.FirstOrDefault(x => x.Slave.Address == f.Slave.Value && x.Job.Type == JobType.HoldingReg && x.Definition.Offset == f.OutputAddress)?.Definition as DeviceConfig_Value_v2;
							if (defInfo != null)
							{
								f.InterpretedPayload = defInfo.Name + " -> " + f.Value;
							}
							else
							{
								f.InterpretedPayload = string.Format("Reg {0} -> {1}", f.OutputAddress, f.Value);
							}
							break;
						}

					case ModbusFunction.WriteMultipleCoils:
						// Eight bytes is slave, function, start (2), count (2) and CRC (2), the
						// response shape; anything else is treated as a request.
						if (data.Length == 8)
						{
							//Write multiple coils response
							frame.IsRequest = false;
							ModbusWriteMultipleCoilsResponse f = new ModbusWriteMultipleCoilsResponse(frame);
							frame = f;
							f.First = BitConverter.ToUInt16(Endian.Convert(Endianness.Big, Endianness.Native, data.Skip(2).Take(2).ToArray()), 0);
							f.Count = BitConverter.ToUInt16(Endian.Convert(Endianness.Big, Endianness.Native, data.Skip(4).Take(2).ToArray()), 0);
							f.RawPayload = data.Skip(2).Take(2 + 2).ToArray();
							f.InterpretedPayload = Settings.Translate(string.Format(Settings.Translate("Written {0} coils starting with {1}"), f.Count, f.First));
						}
						else
						{
							//Write multiple coils request
							frame.IsRequest = true;
							ModbusWriteMultipleCoilsRequest r = new ModbusWriteMultipleCoilsRequest(frame);
							frame = r;
							r.First = BitConverter.ToUInt16(Endian.Convert(Endianness.Big, Endianness.Native, data.Skip(2).Take(2).ToArray()), 0);
							r.Count = BitConverter.ToUInt16(Endian.Convert(Endianness.Big, Endianness.Native, data.Skip(4).Take(2).ToArray()), 0);
							r.BytesToFollow = data[6];
							// Coils packed eight per byte, rounded up: Count 10 gives (9/8)+1 = 2
							// bytes.
							int bytes_expected = ((r.Count - 1) / 8) + 1;
							if (r.BytesToFollow == bytes_expected)
							{
								StringBuilder sb = new StringBuilder();
								// Coils are taken lowest bit first from each byte, starting at
								// byte 7; bit_idx wraps to 0 and byte_idx advances after every
								// eighth coil.
								for (int idx = 0, byte_idx = 0, bit_idx = 0; idx < r.Count; idx++)
								{
									byte b = data[7 + byte_idx];
									bool v = (b & (1 << bit_idx)) != 0x00;

									int absBitOffset = idx + r.First;
									var defInfo = configValuesEnum.FirstOrDefault(x => x.Slave.Address == r.Slave.Value && x.Job.Type == JobType.Coil && x.Definition.Offset == absBitOffset)?.Definition as DeviceConfig_Value_v2;
									if (defInfo != null)
									{
										sb.AppendLine(defInfo.Name + " -> " + defInfo.PostprocessValue(v));
									}
									else
									{
										sb.AppendLine(string.Format("Coil {0} -> {1}", (idx + r.First), v));
									}

									bit_idx++;
									if (bit_idx == 8)
									{
										bit_idx = 0;
										byte_idx++;
									}
								}
								// Start (2), count (2), byte count (1) and the packed coil bytes.
								r.RawPayload = data.Skip(2).Take(5 + bytes_expected).ToArray();
								r.InterpretedPayload = sb.ToString();
							}
							else
							{
								frame.Error = ModbusFrameError.UnexpectedBytesToFollow;
								return frame;
							}
						}
						break;
					case ModbusFunction.WriteMultipleRegisters:
						if (data.Length == 8)
						{
							//Write multiple regs response
							frame.IsRequest = false;
							ModbusWriteMultipleRegistersResponse f = new ModbusWriteMultipleRegistersResponse(frame);
							frame = f;
							f.First = BitConverter.ToUInt16(Endian.Convert(Endianness.Big, Endianness.Native, data.Skip(2).Take(2).ToArray()), 0);
							f.Count = BitConverter.ToUInt16(Endian.Convert(Endianness.Big, Endianness.Native, data.Skip(4).Take(2).ToArray()), 0);
							f.RawPayload = data.Skip(2).Take(2 + 2).ToArray();
							f.InterpretedPayload = Settings.Translate(string.Format(Settings.Translate("Written {0} regs starting with {1}"), f.Count, f.First));
						}
						else
						{
							//Write multiple regs request
							frame.IsRequest = true;
							ModbusWriteMultipleRegistersRequest r = new ModbusWriteMultipleRegistersRequest(frame);
							frame = r;
							r.First = BitConverter.ToUInt16(Endian.Convert(Endianness.Big, Endianness.Native, data.Skip(2).Take(2).ToArray()), 0);
							r.Count = BitConverter.ToUInt16(Endian.Convert(Endianness.Big, Endianness.Native, data.Skip(4).Take(2).ToArray()), 0);
							r.BytesToFollow = data[6];
							// Each register takes two bytes, so Count 3 requires a byte count of
							// 6.
							if (r.BytesToFollow == r.Count * 2)
							{
								r.RawPayload = data.Skip(2).Take(5 + r.Count * 2).ToArray();
								StringBuilder sb = new StringBuilder();
								// First pass writes a raw "Reg" line for every register; the
								// second pass adds named lines, so a configured register appears
								// both raw and by name.
								for (int offset = 0; offset < r.Count; offset++)
								{
									int reg_offset = r.First + offset;
									byte[] value = data.Skip(7 + (offset * 2)).Take(2).ToArray();
									sb.AppendLine(string.Format("Reg {0} -> {1}", reg_offset, BitConverter.ToUInt16(BitConverter.IsLittleEndian ? value.Reverse().ToArray() : value, 0)));
								}

								for (int offset = 0; offset < r.Count; offset++)
								{
									int absRegOffset = r.First + offset;

									DeviceConfig_Value_v2 defInfo = configValuesEnum.FirstOrDefault(x => x.Slave.Address == r.Slave.Value && x.Job.Type == JobType.HoldingReg && x.Definition.Offset == absRegOffset)?.Definition as DeviceConfig_Value_v2;
									if (defInfo != null)
									{
										var dataType = defInfo.DataType;
										// Length minus two leaves out the CRC. Example with Count
										// 2 (13 bytes): a 4-byte value at offset 1 needs 7+2+4 =
										// 13 > 11, so the raw register is shown instead.
										if (data.Length - 2 >= 7 + (offset * 2) + DataTypes.GetByteCount(dataType))
										{
											var v = defInfo.FromBytes(data.Skip(7 + (offset * 2)).Take(DataTypes.GetByteCount(dataType)).ToArray());
											sb.AppendLine(defInfo.Name + " -> " + v);
										}
										else
										{
											byte[] value = data.Skip(7 + (offset * 2)).Take(2).ToArray();
											sb.AppendLine(string.Format("Reg {0} -> {1}", absRegOffset, BitConverter.ToUInt16(BitConverter.IsLittleEndian ? value.Reverse().ToArray() : value, 0)));
										}
									}
								}
								r.InterpretedPayload = sb.ToString();
							}
							else
							{
								frame.Error = ModbusFrameError.UnexpectedBytesToFollow;
								return frame;
							}
						}
						break;
					case ModbusFunction.ReadCoilStatus:
					case ModbusFunction.ReadInputStatus:
					case ModbusFunction.ReadHoldingRegisters:
					case ModbusFunction.ReadInputRegisters:
						{
							// In a response this byte is the byte count; in a request it is the
							// high byte of the start address.
							int countOrBytes = data[2];

							bool isReg = frame.Function == (int)ModbusFunction.ReadInputRegisters || frame.Function == (int)ModbusFunction.ReadHoldingRegisters;

							// A response is 5 bytes (slave, function, byte count, CRC) plus its
							// data, so a byte count matching that marks a response. Any other
							// length is read as a request.
							if (countOrBytes != data.Length - 5)
							{
								frame.IsRequest = true;
								ModbusReadRequest r = new ModbusReadRequest(frame);
								r.First = BitConverter.ToUInt16(Endian.ToNative(data.Skip(2).Take(2).ToArray(), Endianness.Big), 0);
								r.Count = BitConverter.ToUInt16(Endian.ToNative(data.Skip(4).Take(2).ToArray(), Endianness.Big), 0);
								r.RawPayload = data.Skip(2).Take(2 + 2).ToArray();
								// Start address is shown in hex with at least two digits, e.g.
								// 0x0A.
								r.InterpretedPayload = String.Format(Settings.Translate("Requested {0} {1}, starting with 0x{2:X2}"), r.Count, isReg ? "regs" : "bits", r.First.Value);
								frame = r;
							}
							else
							{
								frame.IsRequest = false;
								if (isReg)
								{
									ModbusReadResponse16bit r = new ModbusReadResponse16bit(frame);
									frame = r;									
									r.RawPayload = data.Skip(2).Take(1 + countOrBytes).ToArray();

									// The start address comes from the previous request because
									// the response does not repeat it. Without a request from the
									// same slave, RawPayload is set but no text is produced.
									ModbusReadRequest prev_ModbusReadRequest = prevFrame as ModbusReadRequest;
									if (prev_ModbusReadRequest != null && prev_ModbusReadRequest.First != null && prevFrame.Slave == r.Slave && prevFrame.Slave.HasValue)
									{
										StringBuilder sb = new StringBuilder();
										// Two bytes per register; an odd byte count leaves its
										// last byte unread.
										for (int offset = 0; offset < countOrBytes / 2; offset++)
										{

											int reg_offset = prev_ModbusReadRequest.First.Value + offset;
											byte[] value = data.Skip(3 + (offset * 2)).Take(2).ToArray();
											sb.AppendLine(string.Format("Reg {0} -> {1}", reg_offset, BitConverter.ToUInt16(BitConverter.IsLittleEndian ? value.Reverse().ToArray() : value, 0)));
										}
										// Maps the function code to the configuration job type so
										// holding and input registers are looked up separately.
										Dictionary<int, JobType> jobTypes = new Dictionary<int, JobType>() {
											[(int)ModbusFunction.ReadHoldingRegisters] = JobType.HoldingReg,
											[(int)ModbusFunction.ReadInputRegisters] = JobType.InputReg,
										};

										// The raw "Reg" lines above are always written; this pass
										// adds a named line only for addresses the configuration
										// defines. A value wider than one register reads the
										// following registers too, and falls back to the raw
										// register when the data before the checksum is too short
										// for it.
										for (int offset = 0; offset < countOrBytes / 2; offset++)
										{
											int absRegOffset = prev_ModbusReadRequest.First.Value + offset;

											DeviceConfig_Value_v2 defInfo = configValuesEnum.FirstOrDefault(x => x.Slave.Address == r.Slave.Value && x.Job.Type == jobTypes[r.Function.Value] && x.Definition.Offset == absRegOffset)?.Definition as DeviceConfig_Value_v2;
											if (defInfo != null)
											{
												var dataType = defInfo.DataType;
												// Three header bytes precede the data here, versus
												// seven in the multiple-register write request.
												if (data.Length - 2 >= 3 + (offset * 2) + DataTypes.GetByteCount(dataType))
												{
													var v = defInfo.FromBytes(data.Skip(3 + (offset * 2)).Take(DataTypes.GetByteCount(dataType)).ToArray());
													sb.AppendLine(defInfo.Name + " -> " + v);
												}
												else
												{
													byte[] value = data.Skip(3 + (offset * 2)).Take(2).ToArray();
													sb.AppendLine(string.Format("Reg {0} -> {1}", absRegOffset, BitConverter.ToUInt16(BitConverter.IsLittleEndian ? value.Reverse().ToArray() : value, 0)));
												}
											}
										}
										r.InterpretedPayload = sb.ToString();
									}
								}
								else
								{
									ModbusReadResponseBit r = new ModbusReadResponseBit(frame);
									frame = r;
									
									r.RawPayload = data.Skip(2).Take(1 + countOrBytes).ToArray();
									// Maps coil and discrete-input reads to their job types for
									// the name lookup.
									Dictionary<int, JobType> jobTypes = new Dictionary<int, JobType>() {
										[(int)ModbusFunction.ReadInputStatus] = JobType.Input,
										[(int)ModbusFunction.ReadCoilStatus] = JobType.Coil,
									};

									ModbusReadRequest prev_ModbusReadRequest = prevFrame as ModbusReadRequest;
									// Count is needed here as well because the loop runs over the
									// requested bit count, not over the bytes received.
									if (prev_ModbusReadRequest != null
										&& prev_ModbusReadRequest.First != null
										&& prev_ModbusReadRequest.Count != null
										&& prevFrame.Slave == r.Slave
										&& prevFrame.Slave.HasValue)
									{
										StringBuilder sb = new StringBuilder();									
										// Bits are read lowest first from byte 3 onwards. A
										// request count that needs more bytes than the response
										// holds runs out of range and becomes FrameLength.
										for (int idx = 0, bit = 0, byte_offset = 0; idx < prev_ModbusReadRequest.Count.Value; idx++)
										{											
											byte b = data[3 + byte_offset];
											bool v = (b & (1 << bit)) != 0x00;
											int absBitOffset = idx + prev_ModbusReadRequest.First.Value;
											DeviceConfig_Value_v2 defInfo = configValuesEnum.FirstOrDefault(x => x.Slave.Address == r.Slave.Value && x.Job.Type == jobTypes[r.Function.Value] && x.Definition.Offset == absBitOffset)?.Definition as DeviceConfig_Value_v2;
											if (defInfo != null)
											{
												sb.AppendLine(defInfo.Name + " -> " + defInfo.PostprocessValue(v));
											}
											else
											{
												sb.AppendLine(string.Format("Bit {0} -> {1}", absBitOffset, v));
											}
											bit++;
											if (bit == 8)
											{
												bit = 0;
												byte_offset++;
											}
											// Rewritten after every bit; the value after the last
											// iteration holds all lines.
											r.InterpretedPayload = sb.ToString();
										}
									}
								}

							}
						}
						break;
					default:
						break;
				}

				// CRC is checked only for frames that reach this point; frames that returned early
				// keep their earlier error and have no ExpectedCRC.
				frame.ExpectedCRC = Endian.Convert(Endianness.Native, Endianness.Little, BitConverter.GetBytes(ModbusCRC.crc(data.Take(data.Length - 2).ToArray())));
				frame.CRC = data.Skip(data.Length - 2).ToArray();
				// The frame is otherwise fully decoded even when only the CRC mismatches, so its
				// fields stay usable.
				if (!Enumerable.Range(0, 2).All(i => frame.ExpectedCRC[i] == frame.CRC[i]))
				{
					frame.Error = ModbusFrameError.CRC;
				}
			}
			catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentOutOfRangeException)
			{
				frame.Error = ModbusFrameError.FrameLength;
			}
			catch
			{
				// Any other exception, such as one from the configuration lookup, is reported as
				// UnknownError.
				frame.Error = ModbusFrameError.UnknownError;
			}
			return frame;
		}
	}

	/// <summary>
	/// Result for a multiple-register write request; First, Count and BytesToFollow come from bytes
	/// 2–6.
	/// </summary>
	public class ModbusWriteMultipleRegistersRequest : ModbusFrame
	{
		public UInt16 First { get; set; }
		public UInt16 Count { get; set; }
		public byte BytesToFollow { get; set; }
		public List<byte[]> Values { get; set; } = new List<byte[]>();

		public ModbusWriteMultipleRegistersRequest() { }
		public ModbusWriteMultipleRegistersRequest(ModbusFrame template) : base (template) { }
	}
	/// <summary>
	/// Result for the 8-byte multiple-register write response, carrying the start and count echoed
	/// back.
	/// </summary>
	class ModbusWriteMultipleRegistersResponse : ModbusFrame
	{
		public UInt16? First { get; set; }
		public UInt16? Count { get; set; }
		public ModbusWriteMultipleRegistersResponse() { }
		public ModbusWriteMultipleRegistersResponse(ModbusFrame template) : base(template) { }
	}
	/// <summary>
	/// Result for the 8-byte multiple-coil write response, carrying the start and count echoed
	/// back.
	/// </summary>
	class ModbusWriteMultipleCoilsResponse : ModbusFrame
	{
		public UInt16? First { get; set; }
		public UInt16? Count { get; set; }
		public ModbusWriteMultipleCoilsResponse() { }
		public ModbusWriteMultipleCoilsResponse(ModbusFrame template) : base(template) { }
	}

	/// <summary>
	/// Result for register read responses; decoded values go into InterpretedPayload.
	/// </summary>
	public class ModbusReadResponse16bit : ModbusFrame
	{
		public List<byte[]> Values { get; set; } = new List<byte[]>();
		public ModbusReadResponse16bit() { }
		public ModbusReadResponse16bit(ModbusFrame template) : base(template) { }
	}

	/// <summary>
	/// Result for single-register writes, with address and value from bytes 2–5.
	/// </summary>
	public class ModbusWrite16bitFrame : ModbusFrame
	{
		public UInt16 OutputAddress { get; set; }
		public UInt16 Value { get; set; }

		public ModbusWrite16bitFrame() { }
		public ModbusWrite16bitFrame(ModbusFrame template) : base(template) { }
	}

	/// <summary>
	/// Result for multiple-coil write requests; BytesToFollow must equal the rounded-up coil count
	/// divided by eight for the coils to be decoded.
	/// </summary>
	public class ModbusWriteMultipleCoilsRequest : ModbusFrame
	{
		public UInt16 First { get; set; }
		public UInt16 Count { get; set; }
		public byte BytesToFollow { get; set; }
		public List<bool> Values { get; set; } = new List<bool>();
		public ModbusWriteMultipleCoilsRequest() { }
		public ModbusWriteMultipleCoilsRequest(ModbusFrame template) : base(template) { }
	}
}
