/*
 * Reads Intel HEX text into a shared Firmware image, writes that image back out as Intel HEX, and
 * packs it into a binary .fwi file. LoadFile parses each line with ParseIntelHexLine, adds data
 * records at the current 64 KiB segment offset and merges blocks at the end record. SaveToHexFile
 * walks the image's memory blocks and formats lines with CreateIntelHexLine. HexToFwi calls
 * LoadFile first, writes output only when that succeeds, and alters the image's bytes as it
 * writes.
 */
namespace GARVOTOR.core {
    using System;
    using System.Linq;
    using System.IO;

    public class HexFile {
        Firmware FirmwareImg;

        public HexFile(ref Firmware FirmwareImg) {
            this.FirmwareImg = FirmwareImg;
        }

        /// <summary>
        /// Returns true only if an end-of-file record was reached and no non-empty line failed to
        /// parse; lines after the end record are never read. Skipping empty lines also keeps
        /// ParseIntelHexLine from indexing an empty string, and an unreadable path throws from
        /// File.OpenText instead of returning false.
        /// </summary>
        public bool LoadFile(string fileName) {
            int error = 0;
            bool hitEnd = false;
            int offset = 0;

            using (StreamReader sr = File.OpenText(fileName))
            {
                // The image is reset before any line is read, so a failed load still discards the
                // earlier content.
                FirmwareImg.Initialise();
                while (!sr.EndOfStream && !hitEnd) {
                    string s = sr.ReadLine();
                    if (s.Length > 0) {
                        int address;
                        RecordType recordType;
                        byte[] data;
                        if (ParseIntelHexLine(s, out address, out recordType, out data)) {
                            if (recordType == RecordType.Data) {
                                FirmwareImg.Add(data, offset + address);
                            }
                            if (recordType == RecordType.EndOfFile) {
                                FirmwareImg.MergeBlocks();
                                hitEnd = true;
                            }
                            // The two data bytes are address bits 31 to 16, high byte first: 00 01
                            // gives offset 0x10000, so a later data record at 0x0100 lands at
                            // 0x10100. Other record types parse but change nothing.
                            if (recordType == RecordType.ExtendLinAddress && data.Length == 2) {
                                offset = data[1];
                                offset += data[0] * 256;
                                offset <<= 16;
                            }
                        }
                        else
                            error++;
                    }
                }
                sr.Close();
            }

            if (hitEnd && error == 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Builds the whole file in memory as one string, writes it at once and ends it with a
        /// fixed end-of-file record; data lines hold at most 16 bytes.
        /// </summary>
        public void SaveToHexFile(string filename) {
            string content = "";
            int address;
            int offset;
            int fileIndex;
            int lineSize = 0x10;

            for (int blockIndex = 0; blockIndex < FirmwareImg.memBlocks.Count; blockIndex++) {
                address = FirmwareImg.memBlocks[blockIndex].address;
                fileIndex = 0;
                int lineAddress = address;
                while (fileIndex < FirmwareImg.memBlocks[blockIndex].code.Count) {
                    lineSize = 0x10;
                    // When the running address passes 64 KiB, an extended linear address record is
                    // emitted for the upper bits and lineAddress drops back to the 16-bit field.
                    // This also happens for the first line of a block that starts at or above
                    // 0x10000.
                    if (lineAddress >= 0x10000) {
                        address = FirmwareImg.memBlocks[blockIndex].address + fileIndex;
                        // The two bytes are address bits 31 to 24 and 23 to 16, and the byte casts
                        // drop the higher bits; for example, address 0x08012345 gives 08 01.
                        content += CreateIntelHexLine(0, RecordType.ExtendLinAddress, new byte[] { (byte)(address >> 24), (byte)(address >> 16) });
                        lineAddress = lineAddress & 0xffff;
                    }
                    // A line is cut short so it never crosses a 64 KiB boundary. For example,
                    // lineAddress = 0xFFF8 allows only 8 bytes, and the next line starts a new
                    // segment.
                    if (0x10000 - lineAddress < lineSize) {
                        lineSize = 0x10000 - lineAddress;
                    }
                    int size = lineSize;
                    // The last line of a block takes only the bytes that remain, so GetRange never
                    // reads past the block.
                    if (FirmwareImg.memBlocks[blockIndex].code.Count - fileIndex < lineSize) {
                        size = FirmwareImg.memBlocks[blockIndex].code.Count - fileIndex;
                    }
                    content += CreateIntelHexLine(lineAddress, RecordType.Data, FirmwareImg.memBlocks[blockIndex].code.GetRange(fileIndex, size).ToArray());
                    lineAddress = lineAddress + size;
                    fileIndex = fileIndex + size;
                }
            }
            // Matches what CreateIntelHexLine would build for an empty type-1 record: the sum is 0
            // + 0 + 0 + 1 = 1, and 256 - 1 gives the checksum 0xFF.
            content += (":00000001FF" + Environment.NewLine);

            File.WriteAllText(filename, content);
        }

        /// <summary>
        /// The checksum is the two's-complement negation of the low byte of the sum of the count,
        /// both address bytes, the type and the data; byte addition wraps, and 256 - 0 casts back
        /// to 0. address must fit in 16 bits because it is formatted as four hex digits.
        /// </summary>
        string CreateIntelHexLine(int address, RecordType recordType, byte[] data) {
            string line = "";

            int length = data.Length;
            line = ":" + length.ToString("X2") + address.ToString("X4") + ((int)recordType).ToString("X2");
            byte check = (byte)(length + ((address >> 8) & 0xff) + (address & 0xff) + (int)recordType);

            for (int j = 0; j < length; j++) {
                line += data[j].ToString("X2");
                check += data[j];
            }

            check = (byte)(256 - check);
            line += (check.ToString("X2") + Environment.NewLine);

            return line;
        }


        bool ParseIntelHexLine(string line, out int address, out RecordType recordType, out byte[] data) {
            address = 0;
            recordType = RecordType.Invalid;
            data = new byte[0];

            // Lines that do not start with ':', are shorter than a record or hold a non-hex
            // character are counted as errors by the caller.
            if (line[0] == ':' && line.Length >= 11 && line.Skip(1).All(Uri.IsHexDigit)) {
                byte temp;
                byte sum = 0;
                // size counts the bytes between ':' and the checksum; a minimal 11-character
                // record gives (11 - 3) / 2 = 4, which covers count, two address bytes and type.
                int size = (line.Length - 3) / 2;

                for (int i = 0; i < size; i++) {
                    temp = Convert.ToByte(line.Substring(1 + i * 2, 2), 16);
                    sum += temp;
                }
                sum = (byte)(256 - sum);
                // Both the checksum and the declared length must agree: a record with count n must
                // be exactly 11 + 2n characters long.
                if (sum == Convert.ToByte(line.Substring(line.Length - 2, 2), 16) && line.Length == 11 + 2 * Convert.ToByte(line.Substring(1, 2), 16)) {
                    int lineLen = Convert.ToByte(line.Substring(1, 2), 16);
                    // Read as unsigned 16 bits, so the address lies in 0 to 0xFFFF before LoadFile
                    // adds the offset.
                    address = Convert.ToUInt16(line.Substring(3, 4), 16);
                    recordType = (RecordType)Convert.ToByte(line.Substring(7, 2), 16);
                    if (lineLen > 0) {
                        data = new byte[lineLen];
                        for (int j = 0; j < lineLen; j++)
                            data[j] = Convert.ToByte(line.Substring(9 + j * 2, 2), 16);
                    }
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// The values match the Intel HEX record type field; Invalid is only the placeholder set
        /// before parsing.
        /// </summary>
        private enum RecordType {
            Invalid = -1,
            Data = 0,
            EndOfFile = 0x01,
            ExtendSegAddress = 0x02,
            StartSegAddress = 0x03,
            ExtendLinAddress = 0x04,
            StartLinAddress = 0x05
        }

        /// <summary>
        /// Output goes beside the input with the extension changed to .fwi, replacing any file of
        /// that name. BinaryWriter writes little-endian: a UInt16 pid count and each pid as UInt16,
        /// an Int32 block count, each block's address and Int32 byte count, then the block bytes,
        /// then a UInt32 CRC over everything before it.
        /// </summary>
        public bool HexToFwi(string fileName, int[] pids) {
            if (LoadFile(fileName)) {
                fileName = Path.ChangeExtension(fileName, ".fwi");
                using (FileStream stream = File.Create(fileName))
                {
                    using (BinaryWriter writer = new BinaryWriter(stream))
                    {
                        writer.Write((UInt16)pids.Length);
                        for (int i = 0; i < pids.Length; i++) {
                            writer.Write((UInt16)pids[i]);
                        }
                        writer.Write(FirmwareImg.memBlocks.Count);
                        for (int i = 0; i < FirmwareImg.memBlocks.Count; i++) {
                            writer.Write(FirmwareImg.memBlocks[i].address);
                            writer.Write(FirmwareImg.memBlocks[i].code.Count);
                        }

                        for (int i = 0; i < FirmwareImg.memBlocks.Count; i++) {
                            // Each byte is XORed with 0xb5 in place inside the shared image, so
                            // afterwards FirmwareImg holds the altered bytes and a later
                            // SaveToHexFile would write them.
                            for(int j = 0;j<FirmwareImg.memBlocks[i].code.Count;j++) FirmwareImg.memBlocks[i].code[j] ^= 0xb5;
                            writer.Write(FirmwareImg.memBlocks[i].code.ToArray());
                        }

                        // Reads back every byte written so far and passes them to
                        // FirmwareImg.Crc32 with seed 0xffffffff; seeking to the end afterwards
                        // appends the CRC instead of overwriting the header.
                        byte[] tmp = new byte[writer.BaseStream.Length];
                        writer.BaseStream.Position=0;
                        writer.BaseStream.Read(tmp, 0, tmp.Length);
                        UInt32 crc32 = FirmwareImg.Crc32(0xffffffff, tmp, tmp.Length);

                        writer.BaseStream.Seek(0, System.IO.SeekOrigin.End);
                        writer.Write(crc32);
                    }
                }

                return true;
            }
            return false;
        }
    }
}
