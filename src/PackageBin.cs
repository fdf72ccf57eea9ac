/*
 * Turns two binary images from the package folder into Intel HEX files and then joins them.
 * Process pads the bootloader image on disk to 64 KiB and writes it as records from 0x08000000. It
 * puts the start of the bootloader hex name into one row and its CRC-32 into the last four bytes.
 * It then pads the product image to a multiple of 16 bytes, writes it from 0x08010000 and closes
 * it with a 32-byte trailer at 0x081FFFE0 holding the product hex name and a CRC-32. Bytes are
 * gathered into CRC32_Buf as records are written, so GetCRC32 must run only after the covered
 * bytes have passed, while check_sum_data holds the current record for chksum8.
 */
using System;
using System.IO;

namespace Oxpecker_Package_Tool
{
    /// <summary>
    /// Process returns Error for any failure it catches; Main maps it to exit code 1.
    /// </summary>
    public enum RetCode
    {
        Success = 0,
        Error = 1
    }

    public class PackageBin
    {
        private string _foldername;
        /// <summary>
        /// 2 MiB buffer for the bytes a CRC covers; crc_index is the next free slot and the count
        /// GetCRC32 reads.
        /// </summary>
        private const int CRC32_BUF_LEN = 2 * 1024 * 1024;
        /// <summary>
        /// Number of trailing bytes that receive the CRC, written least significant byte first.
        /// </summary>
        private const int CRC_BYTE = 4;
        private const string _versionfile = "Oxpecker_version.txt";
        /// <summary>
        /// Rebuilt on every GetCRC32 call.
        /// </summary>
        protected ulong[] Crc32Table;

        /// <summary>
        /// Bytes of the record being written: count, address high, address low, type, then data;
        /// chksum8 sums a prefix of it.
        /// </summary>
        private byte[] check_sum_data = new byte[256];
        private byte[] CRC32_Buf = new Byte[CRC32_BUF_LEN];
        private int crc_index = 0;
        public PackageBin(string folder_name)
        {
            DirectoryInfo di = new DirectoryInfo(folder_name);
            _foldername = di.FullName;
        }

        /*! \brief method for processing files and creating combined bins */
        /*! \param[in] folder containing files - input - class member variable */
        /*! \param[out] RetCode */
        public RetCode Process()
        {
            RetCode retval = RetCode.Success;
            Constants constants;
            Byte[] PadByte = new Byte[2];
            int version_index;
            int cnt = 0;
            UInt16 base_address;
            UInt32 upper_address;
            UInt32 part_CRC32;
            StreamWriter b_hex = null;
            StreamWriter p_hex = null;
            BinaryReader br_btl = null;
            BinaryReader br_prd = null;

            // Created before the try, so a missing subfolder or a bad template configuration
            // throws out of Process instead of becoming RetCode.Error.
            constants = new Constants(_foldername);
            // Number of name bytes to place in the version row, with cnt walking the name array;
            // upper_address is the first product address.
            version_index = 16;
            cnt = 0;
            base_address = 0;
            upper_address = 0x08010000;

            try
            {

                string versionfileinputpath = System.IO.Path.Combine(_foldername, constants.OxpeckerVersionFile);

                OxVersion ox = new OxVersion(versionfileinputpath, constants);
                // Hex name followed by the version as two uppercase hex digits, e.g. version 10
                // appends 0A; only the first 16 bytes are placed in the image.
                byte[] btl_file_name = System.Text.Encoding.ASCII.GetBytes(ox.BootloaderHexFileName + ox.BootloaderVersion_Dec.ToString("X2"));
                byte[] product_file_name = System.Text.Encoding.ASCII.GetBytes(ox.ProductCodeHexFileName + ox.ProductVersion_Dec.ToString("X2"));
                byte[] combined_file_name = System.Text.Encoding.ASCII.GetBytes(ox.CombinedHexFileName + ox.CombinedVersion_Dec.ToString("X2"));
                b_hex = new StreamWriter(ox.BootloaderHexFilePath);
                p_hex = new StreamWriter(ox.ProductCodeHexFilePath);

                /* if there is no BootLoader code, stop */
                if (!File.Exists(ox.BootloaderBinFilePath))
                {
                    Console.WriteLine("Bootloader bin file missing");
                    throw new Exception("file not found");
                }
                /* read length of bootloader code */
                FileStream fs = new FileStream(ox.BootloaderBinFilePath, FileMode.Open, FileAccess.Read);
                int btl_len = (int)(fs.Length);
                fs.Close();


                /* length of bootloader file needs to be 64k */
                if (btl_len < 0x00010000)
                {
                    // The padding is appended to the bin file on disk, e.g. a 40,000-byte image
                    // gets 25,536 bytes of 0xFF so it fills 0x0000 to 0xFFFF.
                    BinaryWriter bw = new BinaryWriter(new FileStream(ox.BootloaderBinFilePath, FileMode.Append));
                    PadByte[0] = 0xFF;
                    for (int i = 0; i < (0x00010000 - btl_len); i++)
                        bw.Write(PadByte, 0, 1);
                    bw.Close();
                    btl_len = 0x00010000;
                }

                /*********  Bootloader hex file creation begin ***********/
                if (!File.Exists(ox.BootloaderBinFilePath))
                {
                    Console.WriteLine("Bootloader bin file missing 2");
                    throw new Exception("file not found");
                }

                // Reopened after padding so Length below is the padded size; each row reads its
                // bytes from br_btl in order.
                FileStream b_bin = new FileStream(ox.BootloaderBinFilePath, FileMode.Open, FileAccess.Read);
                br_btl = new BinaryReader(b_bin);
                int row_num1 = 0;
                byte ch1;

                while (btl_len > 0)
                {
                    /* create upper 16bit address info for hex (offset 08000000) */
                    b_hex.WriteLine(":020000040800F2");

                    /* create data portion a row */
                    for (int i = 0; i < b_bin.Length / 16; i++)
                    {
                        /********************************************************/
                        /*	header of data	: number byte + address + 0x00		*/
                        /********************************************************/
                        /* input byte number in row */
                        if (i < (b_bin.Length / 16))
                        {
                            b_hex.Write(":10");
                            check_sum_data[0] = 0x10;
                            row_num1 = 16;
                        }
                        else
                        {
                            b_hex.Write(":" + (b_bin.Length % 16).ToString("X2"));
                            check_sum_data[0] = (byte)(b_bin.Length % 16);
                            row_num1 = (int)(b_bin.Length % 16);
                        }
                        /* input address in row */
                        check_sum_data[1] = (byte)((base_address >> 8) & 0xFF);
                        check_sum_data[2] = (byte)(base_address & 0xFF);
                        b_hex.Write(check_sum_data[1].ToString("X2"));
                        b_hex.Write(check_sum_data[2].ToString("X2"));

                        /* input data type in row (data type = 0 : data, 1: EOF line, 04: 16bit address offset) */
                        b_hex.Write("00");

                        check_sum_data[3] = 0;

                        part_CRC32 = 0;

                        for (int j = 0; j < row_num1; j++)
                        {
                            ch1 = br_btl.ReadByte();

                            //Have to replace MSP to version_info. 
                            if ((version_index != 0) && (base_address >= 0xFFD0) && (base_address < 0xFFE0))
                            {
                                // The only row in range starts at 0xFFD0, so its 16 data bytes are
                                // replaced by the first 16 bytes of btl_file_name while
                                // version_index counts to zero.
                                ch1 = btl_file_name[cnt++];
                                version_index--;
                            }
                            // btl_len counts down to 1 on the image's last byte. At 4 the CRC is
                            // computed over everything collected so far and its low byte is
                            // written. At 3, 2 and 1 the shift is 8, 16 and 24 bits, so 0xFFFC to
                            // 0xFFFF hold the CRC little-endian.
                            if (btl_len == CRC_BYTE)
                            {
                                part_CRC32 = (UInt32)GetCRC32();
                                ch1 = (byte)(part_CRC32 & 0xFF);
                            }
                            else if (btl_len < CRC_BYTE)
                            {
                                ch1 = (byte)((part_CRC32 >> (((CRC_BYTE - btl_len) * 8))) & 0xFF);
                            }
                            check_sum_data[j + 4] = ch1;
                            // Base-16 conversion gives lowercase digits without padding, hence the
                            // zero prefix below.
                            string hx1 = System.Convert.ToString(ch1, 16);
                            // The test uses the row's start address, so whole rows from 0x3000
                            // through the row at 0xFFF0 are collected; the CRC bytes enter the
                            // buffer only after GetCRC32 has read it.
                            if (base_address >= 0x00003000 && base_address <= 0x0000FFFB)
                                CRC32_Buf[crc_index++] = ch1;
                            if (hx1.Length == 1)
                                hx1 = "0" + hx1;
                            b_hex.Write(hx1);
                            btl_len--;

                        }
                        // The checksum covers count, address, type and data, i.e. row_num1 + 4
                        // bytes.
                        check_sum_data[row_num1 + 4] = chksum8(row_num1 + 4);
                        b_hex.Write(check_sum_data[row_num1 + 4].ToString("X2") + "\r\n");
                        // UInt16 wraps after 0xFFF0, staying within the 64 KiB segment selected by
                        // the record written before the rows.
                        base_address += 16;
                    }

                    b_hex.WriteLine(":00000001FF");
                }
                b_bin.Close();
                br_btl.Close();
                b_hex.Close();

                Console.WriteLine("bootloader Packaging completed");
                /********* Bootloader hex file creation end ***********/

                /*********  ProductCode hex file creation begin ***********/
                if (!File.Exists(ox.ProductCodeBinFilePath))
                {
                    Console.WriteLine("ProductCode bin file missing");
                    throw new Exception("file not found");
                }

                FileStream p_bin = new FileStream(ox.ProductCodeBinFilePath, FileMode.Open, FileAccess.Read);
                int prd_len_rest = (int)(p_bin.Length);
                p_bin.Close();
                int padlen = 0;
                // Round up to a multiple of 16 so every product row is full, e.g. 1,000 bytes
                // become 1,008, with eight 0xFF bytes appended to the file on disk.
                if ((prd_len_rest % 16) != 0)
                    padlen = ((prd_len_rest / 16) + 1) * 16; // /* Round up to 16bytes */
                else
                    padlen = prd_len_rest;

                BinaryWriter bw_prd = new BinaryWriter(new FileStream(ox.ProductCodeBinFilePath, FileMode.Append));
                PadByte[0] = 0xFF;
                for (int i = 0; i < (padlen - prd_len_rest); i++)
                    bw_prd.Write(PadByte, 0, 1);
                bw_prd.Close();


                FileStream p_bin_rst = new FileStream(ox.ProductCodeBinFilePath, FileMode.Open, FileAccess.Read);
                br_prd = new BinaryReader(p_bin_rst);

                // Counters restart for the product, so the product CRC covers none of the
                // bootloader bytes.
                prd_len_rest = (int)(p_bin_rst.Length);
                version_index = 0x10;
                cnt = 0;
                part_CRC32 = 0;
                crc_index = 0;

                while (prd_len_rest > 0)
                {
                    /*	create upper 16bit address info for hex (offset 08010000)	*/
                    p_hex.WriteLine(":020000040801F1");

                    /*	create data portion a row	*/
                    for (int i = 0; i < (p_bin_rst.Length / 16); i++)
                    {
                        /********************************************************/
                        /*	header of data	: number byte + address + 0x00		*/
                        /********************************************************/
                        /* input byte number in row */
                        if (i < (p_bin_rst.Length / 16))
                        {
                            p_hex.Write(":10");
                            check_sum_data[0] = 0x10;
                            row_num1 = 16;
                        }
                        else
                        {
                            p_hex.Write(":" + (p_bin_rst.Length % 16).ToString("X2"));
                            check_sum_data[0] = (byte)(p_bin_rst.Length % 16);
                            row_num1 = (int)(p_bin_rst.Length % 16);
                        }

                        /* input address in row */
                        check_sum_data[1] = (byte)((upper_address >> 8) & 0xFF);
                        // The row address field is the low 16 bits of upper_address; the upper 16
                        // come from the last extended address record.
                        check_sum_data[2] = (byte)(upper_address & 0xFF);
                        p_hex.Write(check_sum_data[1].ToString("X2"));
                        p_hex.Write(check_sum_data[2].ToString("X2"));

                        /* input data type in row (data type = 0 : data, 1: EOF line, 04: 16bit address offset) */
                        p_hex.Write("00");

                        check_sum_data[3] = 0;

                        for (int j = 0; j < row_num1; j++)
                        {
                            ch1 = br_prd.ReadByte();

                            // The CRC condition below tests the row's start address, as in the
                            // bootloader loop.
                            check_sum_data[j + 4] = ch1;
                            string hx1 = System.Convert.ToString(ch1, 16);

                            // Collect the file data for the CRC32
                            if (upper_address <= 0x081FFFFB)
                                CRC32_Buf[crc_index++] = ch1;

                            if (hx1.Length == 1)
                                hx1 = "0" + hx1;
                            p_hex.Write(hx1);
                            prd_len_rest--;
                        }

                        check_sum_data[row_num1 + 4] = chksum8(row_num1 + 4);

                        p_hex.Write(check_sum_data[row_num1 + 4].ToString("X2") + "\r\n");
                      
                        upper_address += 16;

                        //if lower 16bit address send next upper 16bit address
                        if (((upper_address & 0xFFFF) == 0) && (upper_address != 0x08200000))
                        {
                            check_sum_data[0] = 0x02;	/*	data byte number	*/
                            check_sum_data[1] = 0x00;	/*	address	*/
                            check_sum_data[2] = 0x00;	/*	address	*/	/* Zero since upper address field	*/
                            check_sum_data[3] = 0x04;	/*	code	*/
                            check_sum_data[4] = 0x08;	/*	data	*/

                            p_hex.Write(":0200000408");

                            check_sum_data[5] = (byte)((upper_address >> 16) & 0xFF);
                            string hx1 = System.Convert.ToString(check_sum_data[5], 16);

                            if (hx1.Length == 1)
                                hx1 = "0" + hx1;
                            p_hex.Write(hx1);

                            // Checksum over the six bytes of this record.
                            check_sum_data[6] = chksum8(6);
                            hx1 = System.Convert.ToString(check_sum_data[6], 16);
                            if (hx1.Length == 1)
                                hx1 = "0" + hx1;
                            p_hex.WriteLine(hx1);
                        }
                    }
                }

                // The trailer lies in the 0x081F block; this record selects it unless the last
                // rows already reached that block.
                if (upper_address < 0x081F0000)
                {
                    p_hex.WriteLine(":02000004081fd3");
                }

                // Counts the 32 trailer bytes down; it reaches CRC_BYTE on the 29th byte, at
                // address 0x081FFFFC.
                int crc_pad_len = 32;

                // Zero here once the loop above has read every product byte.
                if (prd_len_rest == 0)
                {
                    upper_address = 0x081FFFE0;

                    /* pad crc32 and spare area 081FFFE0-081FFFFF */
                    for (int i = 0; i < 2; i++)
                    {
                        p_hex.Write(":10");
                        check_sum_data[0] = 0x10;	/*	data byte number	*/

                        row_num1 = 16;

                        check_sum_data[1] = (byte)((upper_address >> 8) & 0xFF);
                        check_sum_data[2] = (byte)(upper_address & 0xFF);
                        p_hex.Write(check_sum_data[1].ToString("X2"));
                        p_hex.Write(check_sum_data[2].ToString("X2"));
                        p_hex.Write("00");

                        check_sum_data[3] = 0x00;

                        for (int j = 0; j < row_num1; j++)
                        {
                            ch1 = 0xFF;

                            //Have to replace MSP to version_info. 
                            if ((version_index != 0) && (upper_address >= 0x081FFFE0) && (upper_address < 0x081FFFF0))
                            {
                                // Only the first trailer row qualifies, so 0x081FFFE0 to
                                // 0x081FFFEF hold the first 16 bytes of product_file_name and the
                                // second row starts as 0xFF.
                                ch1 = product_file_name[cnt++];
                                version_index--;
                            }
                            // Trailer bytes before the CRC (the name and 0xFF padding, 28 in all)
                            // go into the buffer, so the CRC covers the product bytes plus those
                            // 28. The last four bytes then take the CRC least significant byte
                            // first.
                            if (crc_pad_len == CRC_BYTE)
                            {
                                part_CRC32 = (UInt32)GetCRC32();
                                ch1 = (byte)(part_CRC32 & 0xFF);

                            }
                            else if (crc_pad_len < CRC_BYTE)
                            {
                                ch1 = (byte)((part_CRC32 >> (((CRC_BYTE - crc_pad_len) * 8))) & 0xFF);
                            }
                            else
                                CRC32_Buf[crc_index++] = ch1;
                            check_sum_data[j + 4] = ch1;
                            string hx1 = System.Convert.ToString(ch1, 16);
                            if (hx1.Length == 1)
                                hx1 = "0" + hx1;
                            p_hex.Write(hx1);
                            crc_pad_len--;
                        }

                        check_sum_data[row_num1 + 4] = chksum8(row_num1 + 4);

                        p_hex.Write(check_sum_data[row_num1 + 4].ToString("X2") + "\r\n");
                        upper_address += 16;
                    }

                    // The EOF record is written only together with the trailer.
                    p_hex.WriteLine(":00000001FF");
                }

                p_bin_rst.Close();
                br_prd.Close();
                p_hex.Close();
                Console.WriteLine("Project Packaging completed");

                /* Create combined hex file, loader and pcode	*/

                StreamReader b_hex_p = new StreamReader(ox.BootloaderHexFilePath);
                StreamReader p_hex_p = new StreamReader(ox.ProductCodeHexFilePath);
                StreamWriter br_combined = new StreamWriter(ox.CombinedHexFilePath);
                string hex_line;

                // The bootloader's EOF record is dropped so its records run straight into the
                // product records and the combined file ends with the product's single EOF record.
                while ((hex_line = b_hex_p.ReadLine()) != null)
                {
                    if (hex_line != ":00000001FF")
                        br_combined.WriteLine(hex_line);
                }
                while ((hex_line = p_hex_p.ReadLine()) != null)
                {
                    br_combined.WriteLine(hex_line);
                }
                b_hex_p.Close();
                p_hex_p.Close();
                br_combined.Write(hex_line);
                br_combined.Close();
                /* End of combine process */

                if (constants.PackType == Constants.PackageType.vendorpkg)
                {
                    /* erase intermediate file */
                    if (File.Exists(ox.BootloaderHexFilePath))
                        File.Delete(ox.BootloaderHexFilePath);
                }

                // For vendorpkg the bootloader hex was deleted above and survives only inside the
                // combined file, so it is reported only for zebrapkg.
                Console.WriteLine("Combined Package completed");
                if (constants.PackType == Constants.PackageType.zebrapkg)
                    Console.WriteLine("Created " + ox.BootloaderHexFilePath);
                Console.WriteLine("Created " + ox.ProductCodeHexFilePath);
                Console.WriteLine("Created " + ox.CombinedHexFilePath);
            }
            catch (Exception ex)
            {
                // Every failure inside the try ends here: the message is printed and Error is
                // returned, with no rethrow.
                Console.WriteLine("Exception: " + ex.Message);

                retval = RetCode.Error;
            }
            finally
            {
                // Closes what an error left open; after a normal run they are closed already.
                if (b_hex != null)
                    b_hex.Close();
                if (p_hex != null)
                    p_hex.Close();
                if (br_btl != null)
                    br_btl.Close();
                if (br_prd != null)
                    br_prd.Close();
            }

            return retval;
        }

        /// <summary>
        /// Reflected CRC-32 table for polynomial 0xEDB88320: entry i is i shifted right eight
        /// times, xoring the polynomial whenever the dropped bit is 1.
        /// </summary>
        public void BuildCRC32Table()
        {
            Crc32Table = new ulong[256];
            ulong uCRC32;
            int i = 0;

            for (; i < 256; i++)
            {
                uCRC32 = (ulong)i;

                for (int j = 8; j > 0; j--)
                {
                    if ((uCRC32 & 1) == 1)
                        uCRC32 = (uCRC32 >> 1) ^ 0xEDB88320;
                    else
                        uCRC32 >>= 1;
                }
                Crc32Table[i] = uCRC32;
            }
        }
        public ulong GetCRC32()
        {
            // The CRC starts at 0xFFFFFFFF and is inverted at the end, covering CRC32_Buf[0]
            // through CRC32_Buf[crc_index - 1].
            BuildCRC32Table();
            ulong crc;
            int i = 0;
            crc = 0xFFFFFFFF;

            for (; i < crc_index; i++)
            {
                crc = (crc >> 8) ^ Crc32Table[(crc & 0xFF) ^ CRC32_Buf[i]];
            }
            return crc ^ 0xFFFFFFFF;
        }

        /// <summary>
        /// Intel HEX record checksum: the low byte of the two's complement of the sum of the first
        /// len bytes of check_sum_data, so the record bytes plus the checksum sum to zero mod 256.
        /// Example: 02 00 00 04 08 00 sums to 0x0E, giving 0xF2.
        /// </summary>
        private byte chksum8(int len)
        {
            UInt32 sum;
            UInt16 idx;
            Byte chksum8;

            idx = 0;
            sum = 0;
            while (len > 0)
            {
                chksum8 = check_sum_data[idx++];
                sum += chksum8;
                len--;
            }
            chksum8 = (byte)((~sum + 0x01) & 0xFF);
            return chksum8;
        }

    }

}
