using System;
using System.Text;
namespace fi.zenleren.EMVLumoUtil.BerTlv
{
    /// <summary>
    /// One node of a tree built from sibling lists. After child parsing, a constructed item has
    /// child set and data null. An item with a zero-length value also has data null.
    /// </summary>
    public class ber_tlv_item
    {
        public uint		tag;				// tag = 3 hex bytes total e.g. dfa349
        public ber_tlv_item	child;				// FIRST CHILD ITEM ( value = 20 hex bytes => constructed ) 
        public byte[]	data;				// data
        public ber_tlv_item	next;				// NEXT ITEM ON SAME LEVEL
    }

	public class ber_tlv_parser
	{
		public ber_tlv_parser()
		{
		}
		
        private void log(String user_info, String detailed)
        {
            TxtLogger.Instance.Log(TxtLogger.LogLevel.Error, TxtLogger.LogType.T21, user_info + " Error: " + detailed);
        }

		/// \brief PARSE BUFFER TO TLV STRUCTURE
		public ber_tlv_item ParseBerTlvBuffer(byte[] buffer)
		{
			// A null buffer throws here because Length is read.
			return ParseBerTlvBuffer(buffer, 0, buffer.Length);
		}
		/// \brief PARSE BUFFER TO TLV STRUCTURE
		/// -----------------------------------------------------------------------
		public ber_tlv_item ParseBerTlvBuffer(byte[] buffer, int offset, int length)
		{
			// Fewer than two bytes cannot hold both a tag and a length, so null is returned
			// instead of an item. Callers must handle null.
			if(length < 2)
				return null;
			// Written as a subtraction so that offset + length cannot overflow int.
			if(offset < 0 || length > buffer.Length - offset)
				throw new ArgumentException("BER-TLV buffer range is out of bounds");
			ber_tlv_item item;
			ber_tlv_item current_item = null;
			ber_tlv_item chain;
			chain = new ber_tlv_item();
			item = chain;
			
			// PARSE EMV BER TLV TO LIST
			length += offset;
			while(offset < length) // until possible tags + data singed with lenght
			{
				if(current_item != null)
				{
					item = new ber_tlv_item();
					current_item.next = item;
				}

				//PARSE TAG
				item.tag = buffer[offset];
				// A first tag byte with its low five bits all set is followed by another tag byte,
				// and so is each later one with bit 0x80 set; each is shifted in. For example,
				// DF A3 49 gives 0xDFA349, 9F 02 gives 0x9F02, and 84 stays 0x84.
				bool more = (buffer[offset] & 0x1F) == 0x1F;
				while(more)
				{
					offset++;
					if(offset >= length)
						throw new ArgumentException("BER-TLV tag exceeds buffer");
					item.tag = item.tag << 8;
					item.tag += buffer[offset];
					more = (buffer[offset] & 0x80) == 0x80;
				}
				offset++;
				
				//PARSE DATA LENGTH
				if(offset >= length)
					throw new ArgumentException("BER-TLV length field missing");
				int d_length = 0;
				// Long form: the low bits give how many length bytes follow, at most 4. For
				// example, 81 C8 gives 200, and 82 01 00 gives 256. Four bytes with the top bit
				// set give a negative value, which the check below rejects.
				if((buffer[offset] & 0x80) == 0x80)
				{
					short j;

					j = (short)(buffer[offset] - 0x80);
					offset++;
					if(j > 4 || j > length - offset)
						throw new ArgumentException("BER-TLV length field is invalid");
					while(j-- > 0)
                    {
						d_length <<= 8;
						d_length += buffer[offset++];
					}
				}
				else
				{
					d_length = buffer[offset];
					offset ++;
				}
				if(d_length < 0 || d_length > length - offset)
					throw new ArgumentException("BER-TLV data length exceeds buffer");
				// A zero length leaves data null.
				if(d_length > 0)
				{
					// MAKE SPACE FOR DATA
					item.data = new byte[d_length];
					// COPY DATA 
					Array.Copy(buffer, offset, item.data, 0, d_length);
					offset += d_length;
				}

				//make space for next tag & data and build the list structure
				current_item = item;
				// A new node is created only when more bytes remain, so the list never ends with
				// an empty item.
				item = null;
				}

				// Children are parsed only after the whole level is read, so an error on any level
				// leaves no partial result.
				chain = ParseBerTlvChilds(chain);
				
				return chain;
		}
		
		public ber_tlv_item ParseBerTlvChilds(ber_tlv_item item)
		{
			ber_tlv_item current;
			// IF TAG IS CONSTRUCTED TAG 
			// THEN GO TO SEARCH CHILD TLV ITEMS
            if (item != null)
            {
                for (current = item; current != null; current = current.next)
                {
                    // JOS INNER ELEMENTTI ON NULL, NIIN SE TARKOITTAA EKSITYSKOODIVASTAUSTA
                    if (current.data == null)
                    {
                        log("BER-TLV", "CURRENT ITEM ACTS TO BE CONSTRUCTED TAG (MEANS TLV) BUT DATA COULD NOT BE PARSED (CHECK IF THIS IS EMVERROR33 i.e. RESPONSE FIELD 39, VALUE 99) DATA:" + current.tag.ToString("X"));
                        continue; // ei tarvitse jatkaa elementin käsittelyä
                    }
                    if (current.data.Length == 0)
                    {
                        // ITEM DATA NOT FOUND OR PARSE FAILED
                        continue;
                    }
                    uint tag = current.tag;
                    // Shifts the tag down to its first byte, e.g. 0xBF0C becomes 0xBF. Bit 0x20 of
                    // that byte marks a constructed tag.
                    for (; tag > 0x100; tag >>= 8) ;
                    if ((tag & 0x20) == 0x20)
                    {
                        // PARSE CHILD ITEMS
                        current.child = ParseBerTlvBuffer(current.data);
                        current.data = null;
                    }
                }
            }
			return item;
		}
		
		/// \brief RETURN BER_TLV ITEMS AS HEX STRING
		public string ReturnBerTlvItemsToBuffer(ber_tlv_item chain)
		{
			string ret="";
			while(chain != null)
			{
				// "X" adds no padding and no length is written, e.g. tag 0x9F02 prints as "9F02".
				ret += chain.tag.ToString("X"); 
				if(chain.data != null)
                {
                    int i;
					
					i=0;
					while(i < chain.data.Length)
					{
						ret += chain.data[i].ToString("X2");
						i++;
					}
				}
				else 
					if(chain.child != null)
					{
						// Children are printed only when data is null, which is how
						// ParseBerTlvChilds leaves constructed items.
						ret += "{"+ReturnBerTlvItemsToBuffer(chain.child)+"}";
					}
				
				chain = chain.next;
			}
			return ret;
		}

        // Parses proprietary tlv
		public ber_tlv_item ParseTonyTlvBuffer(byte[] buffer)
		{
			return ParseTonyTlvBuffer(buffer, 0, buffer.Length);
		}
		
		/// <summary>
		/// The header is four two-byte pairs: two for the tag and two for the length. The value
		/// that follows is copied as raw bytes.
		/// </summary>
		public ber_tlv_item ParseTonyTlvBuffer(byte[] buffer, int offset, int length)
		{
			if(length < 2)
				return null;
			if(offset < 0 || length > buffer.Length - offset)
				throw new ArgumentException("TLV buffer range is out of bounds");
			ber_tlv_item item;
			ber_tlv_item current_item = null;
			ber_tlv_item chain;
			chain = new ber_tlv_item();
			item = chain;
			
			// PARSE EMV BER TLV TO LIST
			length += offset;
			while(offset < length) // until possible tags + data singed with lenght
			{
				if(current_item != null)
				{
					item = new ber_tlv_item();
					current_item.next = item;
				}
				//PARSE TAG
				if(length - offset < 8)
					throw new ArgumentException("TLV header exceeds buffer");
				item.tag = (uint)CommonFunctions.HexPairToChar(buffer, offset);
				offset += 2;
				item.tag <<= 8;
				item.tag += (uint)CommonFunctions.HexPairToChar(buffer, offset);
				offset += 2;
				
				//PARSE DATA LENGTH
				int d_length = (int)CommonFunctions.HexPairToChar(buffer, offset);
				offset += 2;
				// NOTE: special case for proprietary tags
				d_length <<= 8;
				// The length is the high pair, then the low pair: 0x01 and 0x2C give 300 value
				// bytes.
				d_length += CommonFunctions.HexPairToChar(buffer, offset);
				offset += 2;

				if(d_length < 0 || d_length > length - offset)
					throw new ArgumentException("TLV data length exceeds buffer");
				if(d_length > 0)
				{
					// MAKE SPACE FOR DATA
					item.data = new byte[d_length];
					// COPY DATA 
					Array.Copy(buffer, offset, item.data, 0, d_length);
					offset += d_length;
				}
				//make space for next tag & data and build the list structure

				current_item = item;
				item = null;

			}

			chain = ParseTonyTlvChilds(chain);
			return chain;
		}
		
		public ber_tlv_item ParseTonyTlvChilds(ber_tlv_item item)
		{
			ber_tlv_item current;
			
			// PROCESS IF TAG IS T_CONSTRUCTED_DATA_OBJECT_LIST (62)
			// THEN GO TO SEARCH CHILD TAG_&_DATA
			if(item != null)
            {
                for (current = item; current != null; current = current.next)
                {
                    if (current.data != null && current.data.Length != 0)
                        if (current.tag == 0x003E)
                        {
                            //PARSE CHILD ITEMS
                            current.child = ParseTonyTlvBuffer(current.data);
                            current.data = null;
                        }
                }
            }
			return item;
		}
		
		
		public string ReturnDataFromBerTlvItem(ber_tlv_item item)
		{
            string sReturn = string.Empty;
            // A missing item and an item without data both give an empty string, so callers cannot
            // tell the two apart.
            if (item != null && item.data != null)
            {
                Encoding encoding;

                try
                {
                    // Code page 28605 is ISO-8859-15. The ASCII fallback turns bytes above 0x7F
                    // into '?'.
                    encoding = Encoding.GetEncoding(28605);
                }
                catch
                {
                    encoding = Encoding.ASCII;
                }
                sReturn = encoding.GetString(item.data, 0, item.data.Length);
            }
            return sReturn;
		}

		/// -----------------------------------------------------------------------
		public string FindBerTlvItemFromChainAndReturnData(ber_tlv_item chain, uint tag)
		{
	        ber_tlv_item item = FindItemFromBerTlvChain(chain, tag);
            return ReturnDataFromBerTlvItem(item);
		}
		/// -----------------------------------------------------------------------
		public ber_tlv_item FindItemFromBerTlvChain(ber_tlv_item chain, uint tag) // returns address not data contents
		{
			// Searches only this level and never descends into children; the first match wins.
			while (chain != null)
			{
				if (chain.tag == tag)
					return chain;
				chain = chain.next;
			}
			return null;
		}
		/// -----------------------------------------------------------------------
		/// \brief find item from chain and return data
		/// -----------------------------------------------------------------------		
		public string FindPopReturnDataFromBerTlvChain(ref ber_tlv_item chain, uint tag)
		{
			ber_tlv_item item = FindAndPopBerTlvItem(ref chain, tag);
            return ReturnDataFromBerTlvItem(item);
		}
		/// -----------------------------------------------------------------------
		/// \brief find and pop ber_tlv-item 
		/// -----------------------------------------------------------------------		
		public ber_tlv_item FindAndPopBerTlvItem(ref ber_tlv_item chain, uint tag)
		{
			// Unlinks the first matching item on this level. If it is the head, the caller's chain
			// reference moves to the next item. When there is no match, the chain is left
			// unchanged and null is returned. The removed item's next still points into the chain.
			ber_tlv_item ret=null, current=null;
			current = chain;
			bool found=false;
			
			// found at the start of chain
			if(chain != null)
            {
                if (chain.tag == tag)
                {
                    ret = chain;
                    chain = chain.next;
                    found = true;
                }
                // found at somewhere else in chain
                else
                {
                    while (current.next != null)
                    {
                        ret = current.next;
                        if (ret.tag == tag)
                        {
                            current.next = ret.next;
                            found = true;
                            break;
                        }
                        else
                            current = current.next;
                    }
                }
            }
			// The found flag is needed because ret holds the last visited item even when nothing
			// matched.
			if(found == true)
				return ret;
			else
				return null;
		}
		
		
	}
}
