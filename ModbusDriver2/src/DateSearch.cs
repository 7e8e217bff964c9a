using System;
using System.Linq;

namespace ModbusDriver2
{
    //Search a file storage (sd card or an eeprom) for a date.
    //Assume that dates in the storage are approximately increasing,
    //and they are "wrapped around" to zero at some point.
    //Assume that, at least, it wraparounds ONLY once. (There is no reason to allow for more than that).
    //Data frames start with an anchor byte (0xFF) followed by the date.
    public class DateSearch
    {        
        //params:
        public delegate byte[] ReadFunction(uint address, int length);
        public uint start; //address of first data frame
        public uint end; //address of just after the last data frame start till end of memory
        public ReadFunction read;
        public uint wraparoundMax; //max unwrapped address, e.g. 4000000000u, NOT 256*256*256

        //Returns data frame header address of the date's first occurrence
        //The resulting cursor will indicate some existing data frame (whether or not it truly holds the given date)
        //If wantSooner = true, the cursor is moved back to the earliest frame holding the date.

        public uint FindDate(DateTime date, bool wantSooner = true) //returns cursor; uses memory wraparound-- so the index is NOT the address in eeprom!
        {
            // Both ends are first moved onto frame headers, so every later Date() call parses a
            // whole frame.
            uint a=start,b=end; //finding date between these
            //Anchor indexes ensure that the sequence read in each index refers to a whole data frame.
            Anchor(ref b);
            Anchor(ref a);
            //Assert: Each index will point to a data frame (since the file is a sequence of such data frames).
            if (Date(a)==date) //First occurrence is more probably the last existing index, check resut.
            {
                return TrimCursor(a, date, wantSooner);
            }
            if (Date(b)==date)
            {
                return TrimCursor(b, date, wantSooner);
            }

            //We know that the date is in the beginning if it's not in the end.
            for (; ; ) //until correct index found, or give up due to some error
            {
                uint prevA=a, prevB=b; //if these variables don't change, the date doesn't exist
                // The midpoint is measured along the wrapped distance from a to b, so the search
                // still works when b sits numerically below a. Anchor moves to the header before
                // its cursor, so it starts one byte past the midpoint to find a header lying on it.
                uint i = Wraparound.Add(a, Wraparound.Diff(b,a,wraparoundMax)/2 + 1, wraparoundMax);
                Anchor(ref i); //assert: i is an index of a dataframe

                if (Date(i)==date) return TrimCursor(i, date, wantSooner);
                if (Date(i)>date) //inside a+_i_+b,but after a+i+b, adjust b.
                {
                    // When i already equals b, setting b to i again would make no progress, so b
                    // steps back one byte and re-anchors on the previous frame.
                    if (b==i)
                    {b = Wraparound.Diff(i, 1, wraparoundMax); Anchor(ref b);}
                    else
                    {
                        b = i;
                    }
                }
                else //before, move a forward.
                {
                    // Likewise, when i equals a, a steps forward one byte and re-anchors so the
                    // range can still shrink.
                    if (a==i)
                    {
                         a = Wraparound.Add(i, 1, wraparoundMax); Anchor(ref a);
                    }
                    else
                    {
                        a = i;
                    }
                }
                // The search stops once the range collapses or neither end moved during a pass.
                // The returned cursor is always a frame header, but it may not hold the requested
                // date.
                if (a==b) return TrimCursor(a, date, wantSooner);
                if (prevA==a && prevB==b) return TrimCursor(a, date, wantSooner);
            }
        } //findDate
 
        //Move the cursor one frame toward specific direction until you find the needed date
        //Works only if the cursor currently points to the given date
        uint TrimCursor(uint cur, DateTime searchDate, bool wantSooner)
        {
            Console.WriteLine("TrimCursor(" + cur + "," + (wantSooner ? "wantSooner" : "wantLater") + ")");
            var cursor = cur;

            if (wantSooner)
            {
                var date = Date(cursor);
                Console.WriteLine("date= " + date);
                // The loop walks back on the wrapped circle while frames are at or after the date and
                // stops at start. When it walks past the first match, the last frame holding the date
                // is taken back.
                var match = cursor;
                while (cursor != start && date >= searchDate)
                {
                    match = cursor;
                    cursor = Wraparound.Sub(cursor, 1, wraparoundMax);
                    Anchor(ref cursor);                    
                    date = Date(cursor);
                }
                if (date < searchDate) cursor = match;
            }            
            return cursor;
        }

        byte[] anchorSeq = new byte[] { 0xFF }; //same as avrlib/apps/TC_MODLOG_v1/frame.h


        //Return the date of the data frame
        public DateTime Date(uint cursor)
        {
            // The date begins one byte after the anchor. It is six bytes: year since 2000, month,
            // day, hour, minute, second.
            var bytes = read(Wraparound.Add(cursor,1,wraparoundMax), 6); //skip FrameHeader which is not date
            return new DateTime(bytes[0] + 2000, bytes[1], bytes[2], bytes[3], bytes[4], bytes[5]);
        }
        //Move cursor backwards to the previous frame header.
        public void Anchor(ref uint cursor)
        {
            for (; ; ) //until we find what we need
            {
                // The cursor steps back by up to 50 bytes; the segment between it and the old
                // cursor is searched from its end for the previous header.
                var n = WraparoundGoBack(ref cursor, 50, start); //!!!50 may not fit well into an AVR address space...

                if (n == 0) //First byte is anchor
                {
                    // At the limit the cursor must already be on the anchor byte; otherwise an
                    // exception is thrown.
                    if (read(cursor, 1)[0] == anchorSeq[0]) return; //otherwise throw error
                    else throw new Exception("Anchor not found");
                }

                var seg = read(cursor, n); //segment to inspect

                for (var i = n - 1; i >= anchorSeq.Length - 1; i--)
                    if (CompareArrays(anchorSeq, 0, seg, i - anchorSeq.Length + 1, anchorSeq.Length))
                    {
                        cursor = Wraparound.Add(cursor, (uint)(i - anchorSeq.Length + 1), wraparoundMax);
                        return; //we're done, this is the result
                    }

                //if we're at beginning and still haven't found, give up
                if (n != 50) throw new Exception("Anchor not found");
            } //while believing
        } //anchor

        //Useful in Anchor
        bool CompareArrays(byte[] array1, int index1, byte[] array2, int index2, int length)
        {
            return Enumerable.Range(0, length).All(i => array1[index1 + i] == array2[index2 + i]);
        }

        //Step the cursor back by up to length bytes, but not past limit, wrapping at wraparoundMax.
        //Returns how many bytes it stepped (0 when the cursor is at the limit).
        public int WraparoundGoBack(ref uint cursor, int length, uint limit)
        {
            var n = (int)Math.Min((uint)length, Wraparound.Diff(cursor, limit, wraparoundMax));
            cursor = Wraparound.Sub(cursor, (uint)n, wraparoundMax);
            return n;
        }

    }

}
