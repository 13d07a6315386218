using System;
using System.Collections;

namespace ManikinUpdateClient
{
	public class iHexConv
	{
		/// <summary>
		/// Index of the first line makePIC24Hrow has not yet consumed.
		/// </summary>
		private uint currLineNo;
		/// <summary>
		/// Count of lines stored by hexFile; makePIC24Hrows treats the last one as the end-of-file
		/// record.
		/// </summary>
		private uint totLines;
        /// <summary>
        /// Upper 16 address bits from the latest extended linear address record, already shifted
        /// left by 16 and added to each record's 16-bit address.
        /// </summary>
        private uint addH;

		private const uint PageHexLines = 128;
		private const uint RowHexLines = 16;
		private const uint noDataHexline = 16;		 /* 16 lines hex will fit in a 260 byte row. */
        private const uint PageSize = 2052;
		/// <summary>
		/// A row from makePIC24Hrow is a 4-byte address header plus 16 records of 16 bytes: 4 + 256
		/// = 260.
		/// </summary>
		private const uint RowSize = 260;
        /// <summary>
        /// makePIC24Hrow skips records whose byte address lies from 0x0800 up to, but not
        /// including, 0x4000.
        /// </summary>
        private const uint UserProgStartAddr = 0x4000;
        private const uint BootProgStartAddr = 0x0800;
        private const uint UserProgEndAddrRow = 0x2AEFA;
        private const uint UserProgEndAddrPage = 0x2A7FA;

		/// <summary>
		/// Set by a failed load, an unusable record, or an extended address record inside a row of
		/// makePIC24Hrow; once it is set, both converters return an empty list.
		/// </summary>
		private bool err = false;
		private string[] fileData;
        /// <summary>
        /// Set only by makePIC24Hrows; getCRC returns 0 before that call.
        /// </summary>
        private ushort Crc;

		/* Record Types */
		private const uint RECTYPE_DATA = 0;
		private const uint RECTYPE_EOF = 1;
		private const uint RECTYPE_EXTSEGMADDR = 2;
		private const uint RECTYPE_STARTSEGMADDR = 3;
		private const uint RECTYPE_EXTLINADDR = 4;
		private const uint RECTYPE_EXTSTARTLINADDR = 5;



		#region CONSTRUCTORS

		public iHexConv(string fullPath)
		{
			initVars();
			if (!hexFile(fullPath))
			{
				err = true;
			}
		}

		#endregion

		private void initVars()
		{
			currLineNo = 0;
			totLines = 0;

			// Fixed capacity: a file of 20000 or more lines makes hexFile's store throw, which
			// hexFile catches and reports as false.
			fileData = new string[20000];
			err = false;
            Crc = 0;
        }


		private bool IsHexLine( string hexLine )
		{

			// An empty line makes Substring throw, and hexFile catches that and fails the load.
			if ( hexLine.Substring(0,1) != ":" ) return false;

			if ( !checkChkSum(hexLine) ) return false;

			return true;
		}
		/* IsHexLine */
        
		private bool checkChkSum( string hexLine )
		{
			int sum = 0;							/* Byte checksum, only LS byte counts	*/
			int stop;								/* 1 byte past the end of data 			*/
			int i;

			// The checksum covers the count byte, the two address bytes, the type byte and the
			// data, hence length plus 4. For :00000001FF the four bytes sum to 1, whose two's
			// complement 0xFF matches the stored byte and leaves 0.
			stop = getLenFromHexLine( hexLine );
			stop += 4;
			
			i = 1;

			for ( int j = 0; j < stop; j++ )		/* Sum each byte */
			{
				sum += Convert.ToByte( hexLine.Substring(i, 2) , 16 );
				i += 2;
			}

			sum = (0x100 - (sum & 0xff)) & 0xff;	/* Two's complement of the byte sum. */
			sum -= Convert.ToByte( hexLine.Substring(i, 2) , 16 );
				
			if( sum != 0 )							/* The checksum in the file didn't match what we calculated. */
			{
				return false;
			}
    
			return true;
		}


        private byte[] makePIC24Hrow()
		{
			byte[] newPRog = new byte[RowSize];

			uint  addr = 0;
			uint j, dataStart;
			byte[] tmpData = new byte[noDataHexline];

			//Start finding data to put into the next row,
			//skipping hexlines inside the bootloader area
			j = currLineNo;
			// Steps past records in the skipped low range. An extended address record sets addH
			// and takes the row address from the line after it, which is consumed along with it.
			do
			{
				if (RECTYPE_EXTLINADDR == getRecTypeFromHexLine(fileData[j])) 
				{
					//found another high, new address
					//reset @ to next hex line start address
					addr = Convert.ToUInt32((getAddrHFromHexLine(fileData[j]) << 16));
                    addH = addr;
					j++;
					addr += getAddrFromHexLine(fileData[j]);
				}
				else
				{
					addr = (uint)(getAddrFromHexLine(fileData[j]) + addH);
				}
				/* check for progam start addr, ignore lower lines */
				if((addr >= BootProgStartAddr) && (addr < UserProgStartAddr)) j++;
			} while ((addr >= BootProgStartAddr) && (addr < UserProgStartAddr));

			// Halves the byte address before storing it, e.g. 0x4000 becomes 0x2000, written
			// big-endian in bytes 1 to 3 after a zero byte.
			addr /= 2;

			newPRog[0] = 0;
			newPRog[1] = Convert.ToByte((addr & 0x00ff0000) >> 16);
			newPRog[2] = Convert.ToByte((addr & 0x0000ff00) >> 8);
			newPRog[3] = Convert.ToByte((addr & 0x000000ff));

			dataStart = 4;
			// Each of the next 16 lines adds exactly 16 bytes. Non-data records, lines past the
			// end and data above UserProgEndAddrRow add 0xFF, and records shorter than 16 bytes
			// are zero-padded by getDataFromHexLine.
			for (uint i = j; i < (j+noDataHexline); i++)
			{
				/* are we past the high line - stop processing this row */
				if (fileData[i] != null && RECTYPE_EXTLINADDR == getRecTypeFromHexLine(fileData[i]))
				{
					// A new address range cannot share a row, so this ends the whole conversion,
					// and makePIC24Hrows then discards every row.
					err = true;
					break;
				}

				if( fileData[i] != null )
				{
					if(getRecTypeFromHexLine(fileData[i]) == 0)
					{
						tmpData = getDataFromHexLine(fileData[i]);
						addr = addH;
						addr += getAddrFromHexLine(fileData[i]);
						if (addr > UserProgEndAddrRow) 
						{	/* bootloader stores cfgbits here, as the data is garbage we must make up our own */
							for (uint c = 0; c < 16; c++)
							{
								newPRog[dataStart] = 255;
								dataStart++;
							}
						}
						else
						{
							for (uint c = 0; c < 16; c++)
							{
								newPRog[dataStart] = tmpData[c];
								dataStart++;
							}
						}
					}
					else
					{
						/* Wrong hex record type, fill up with FFs */
						for( uint b = 0; b < 16; b++ ) 
						{
							newPRog[dataStart] = 255;
							dataStart++;
						}
					}
				}
				else
				{
					/* Past the end of hex file, clean up. */
					for( uint b = 0; b < 16; b++ ) 
					{
						newPRog[dataStart] = 255;
						dataStart++;
					}
				}
			}

			// The next row starts 16 lines after the first line used, whether or not those lines
			// were data.
			currLineNo = (Convert.ToUInt16(16 + j));
			return newPRog;
		}


        public ArrayList makePIC24Hrows()
		{
			ArrayList newRows = new ArrayList();
			byte[] pPic24HRow = new byte[RowSize];
			int prepend = 0;

			// Stops before the last line, which is expected to be the end-of-file record.
			while ((currLineNo < (totLines-1)) && (!err))
			{
				pPic24HRow = makePIC24Hrow();
                // Rows whose header address is 2052 or more go to the front in their original
                // order, and lower ones go to the back; a row at 0x2000 thus comes before one at
                // 0x0000.
                if((( (UInt32)pPic24HRow[0] << 24) + ((UInt32)pPic24HRow[1] << 16) + ((UInt32)pPic24HRow[2] << 8 ) + (UInt32)pPic24HRow[3]) >= PageSize)
                {
                    newRows.Insert(prepend++, pPic24HRow);
                }
                else
                {
                    newRows.Add(pPic24HRow);
                }
			}

			if (err)
			{
				newRows.Clear();
			}

            // Calculate CRC
            CalculateCRC crc = new CalculateCRC();
            // Joins the rows in their final order so the checksum covers every row byte, 260 per
            // row. An empty result gives 0xFFFF, the initial register value.
            ArrayList newArray = new ArrayList();
            foreach(byte[] row in newRows)
            {
                for(int i = 0; i < RowSize; i++)
                {
                    newArray.Add(row[i]);
                }
            }
            byte[] linearData = new byte[newArray.Count];
            newArray.CopyTo(linearData);
            Crc = crc.CalcCRC(linearData);

			return newRows;
		}


		private byte[] getDataFromHexLine( string hexLine )
		{
            byte[] data = new byte[noDataHexline];
			int i, dataCount;
			string tmpStr;
			dataCount = getLenFromHexLine( hexLine );

			// The array is never smaller than 16 bytes, so callers can always read 16 entries;
			// longer records get an array of their own length.
			if (dataCount > data.Length)
			{
				data = new byte[dataCount];
			}

			// Data starts after the colon, the 2 count digits, the 4 address digits and the 2 type
			// digits: 1 + 2 + 4 + 2 = 9.
			i = 9;
							
			for( uint j = 0; j < dataCount; j++ )
			{					
				tmpStr = hexLine.Substring( i, 2 );		// Next sequential byte in string
				data[j] = Convert.ToByte( tmpStr, 16 );
				
				i += 2;									// Next byte
			}
			return data;
		}

		public bool hexFile( string fullPath )
		{
			uint nextFreeLine = 0;

			try 
			{
				using(System.IO.StreamReader din =System.IO.File.OpenText(fullPath))
				{
					// Each line is checked as it is stored. The first bad line stops the load with
					// false and leaves totLines at 0.
					while((fileData[nextFreeLine] = din.ReadLine()) != null)
					{
						if (!IsHexLine(fileData[nextFreeLine])) 
						{
							return false;
						}
						nextFreeLine++;
					}
					totLines = nextFreeLine;

				} //using
			}
			catch (Exception x) 
			{
				Console.WriteLine(x);
				return false;
			}

			return true;
		}


        #region HEXLINE HELPER FUNCTIONS
		private byte getRecTypeFromHexLine( string hexLine )
		{
			return Convert.ToByte( hexLine.Substring(7, 2) , 16 );
		}


		private byte getLenFromHexLine( string hexLine )
		{
			return Convert.ToByte( hexLine.Substring(1, 2), 16 );
		}


		private ushort getAddrFromHexLine( string hexLine )
		{
			return Convert.ToUInt16( hexLine.Substring(3 , 4), 16 );
		}


        private ushort getAddrHFromHexLine( string hexLine )
		{
            if (getRecTypeFromHexLine(hexLine) != RECTYPE_EXTLINADDR)
            {
                err = true;
                return 0;
            }
            return Convert.ToUInt16(hexLine.Substring(9, 4), 16);
		}

		#endregion

        public ushort getCRC()
        {
            return Crc;
        }

        /// <summary>
        /// dataLen is the payload size per block. Each block also carries a 4-byte big-endian
        /// address, so a block holds at most dataLen + 4 bytes.
        /// </summary>
        public ArrayList makeSTM32rows(ushort dataLen, bool removeFFs = false)
        {
            byte[] newBlock = new byte[dataLen + 4];
            uint addr = 0;
            ushort prepend = 0;
            bool firstLine = true;
            uint hexLineNo = 0;
            ArrayList newRows = new ArrayList();
            uint recType = 0xFF;
            byte[] data = new byte[512];
            byte len = 0;
            bool done = false;

            newBlock.Initialize();
            if (err) return newRows;
            while (true)
            {
                // At the start of a block, the header address comes from the current record. An
                // extended address record is consumed here together with the data line after it.
                if (firstLine)
                {
                    recType = getRecTypeFromHexLine(fileData[(int)hexLineNo]);
                    switch (recType)
                    {
                        case RECTYPE_DATA:
                            addr = getAddrFromHexLine(fileData[(int)hexLineNo]) + addH;
                            break;
                        case RECTYPE_EOF:
                            return newRows;
                        case RECTYPE_EXTLINADDR:
                            addr = Convert.ToUInt32((getAddrHFromHexLine(fileData[(int)hexLineNo]) << 16));
                            addH = addr;
                            hexLineNo++;
                            addr += getAddrFromHexLine(fileData[(int)hexLineNo]);
                            break;
                        case RECTYPE_EXTSTARTLINADDR:   // Ignored
                            break;
                        case RECTYPE_EXTSEGMADDR:   // Not implemented
                        case RECTYPE_STARTSEGMADDR: // Not implemented
                        default:
                            newRows.Clear();
                            err = true;
                            return newRows;
                    }

                    prepend = 0;
                    newBlock[prepend++] = Convert.ToByte((addr & 0xFF000000) >> 24);
                    newBlock[prepend++] = Convert.ToByte((addr & 0x00FF0000) >> 16);
                    newBlock[prepend++] = Convert.ToByte((addr & 0x0000FF00) >> 8);
                    newBlock[prepend++] = Convert.ToByte((addr & 0x000000FF));
                    firstLine = false;
                }

                recType = getRecTypeFromHexLine(fileData[(int)hexLineNo]);
                switch (recType)
                {
                    case RECTYPE_DATA:
                        len = getLenFromHexLine(fileData[(int)hexLineNo]);
                        // A record that would overflow ends the block at its used length. Stepping
                        // back one line makes the increment below revisit this record as the first
                        // of a new block.
                        if ((prepend + len) > newBlock.Length)
                        {
                            Array.Resize<byte>(ref newBlock, (int)prepend);
                            newRows.Add(newBlock);
                            newBlock = new byte[dataLen + 4];
                            newBlock.Initialize();
                            firstLine = true;
                            if (hexLineNo > 0) hexLineNo--;
                            break;
                        }
                        data = getDataFromHexLine(fileData[(int)hexLineNo]);
                        for (ushort d = 0; d < len; ) newBlock[prepend++] = data[d++];
                        
                        // With dataLen 256 and 16-byte records, 16 records fill the 260 bytes
                        // exactly, and the block is kept at full size.
                        if (prepend >= newBlock.Length)
                        {
                            newRows.Add(newBlock);
                            newBlock = new byte[dataLen + 4];
                            newBlock.Initialize();
                            firstLine = true;
                        }
                        break;
                    case RECTYPE_EOF:
                        done = true;
                        break;
                    case RECTYPE_EXTLINADDR:
                        // A block holding only its header is dropped, and the next line then
                        // starts a block under the new upper address.
                        if (prepend > 4)
                        {
                            Array.Resize<byte>(ref newBlock, (int)prepend);
                            newRows.Add(newBlock);
                        }
                        newBlock = new byte[dataLen + 4];
                        newBlock.Initialize();
                        firstLine = true;
                        addH = Convert.ToUInt32((getAddrHFromHexLine(fileData[(int)hexLineNo]) << 16));
                        break;
                    case RECTYPE_EXTSTARTLINADDR:   // Ignored
                        break;

                    case RECTYPE_EXTSEGMADDR:       // Not implemented
                    case RECTYPE_STARTSEGMADDR:     // Not implemented
                    default:
                        newRows.Clear();
                        err = true;
                        return newRows;
                }

                hexLineNo++;
                // Reaching the last stored line also ends the pass, even without an end-of-file
                // record.
                if(hexLineNo >= totLines)
                {
                    done = true;
                }
                if (done) break;
            }

            if (prepend > 4)
            {
                Array.Resize<byte>(ref newBlock, (int)prepend);
                newRows.Add(newBlock);
            }

            // Drops blocks whose payload after the header is all 0xFF, including blocks with only
            // a header. Stepping i back keeps the element that shifted into place from being
            // skipped.
            if(removeFFs)
            {
                for(int i = 0; i < newRows.Count; i++)
                {
                    byte[] tmpRow = newRows[i] as byte[];
                    bool doRemove = true;
                    for(int j = 4; (j < tmpRow.Length) && (doRemove); j++)
                    {
                        doRemove = (tmpRow[j] == 0xFF);
                    }
                    if(doRemove)
                    {
                        newRows.RemoveAt(i);
                        i--;
                    }
                }
            }

            return newRows;
        }
	}
}
