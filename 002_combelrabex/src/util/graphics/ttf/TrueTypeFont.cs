/*
 * Finds the cmap table in the font's table directory. It picks the best Unicode subtable and
 * collects every code point that maps to a glyph other than glyph 0, sorted and without repeats,
 * into chars, which getChars returns.
 */
namespace com.belrabex.util.graphics.ttf{
	using Bytes=com.belrabex.std.Bytes;
	using System.Collections.Generic;
	/// <summary>Reads the character map (cmap) of a TrueType or OpenType font.</summary>
	public class TrueTypeFont{
		private int[] chars=new int[0];

		public TrueTypeFont(){
		}

		/// <summary>
		/// Reads the Unicode cmap subtable: format 12 (full range) when present, else format 4
		/// (BMP). A font without either gives no characters.
		/// </summary>
		public void loadSimple(Bytes ttf){
			byte[] d=ttf.getData();
			int numTables=u16(d,4);
			int cmap=-1;
			for(int i=0;i<numTables;i++){
				// Table records start after the 12-byte header and take 16 bytes each: the tag in
				// bytes 0-3 and the table offset in bytes 8-11.
				int rec=12+16*i;
				if(d[rec]=='c' && d[rec+1]=='m' && d[rec+2]=='a' && d[rec+3]=='p') cmap=(int)u32(d,rec+8);
			}
			if(cmap<0) return;
			int best=-1;
			int bestFormat=0;
			int n=u16(d,cmap+2);
			for(int i=0;i<n;i++){
				int platform=u16(d,cmap+4+8*i);
				int encoding=u16(d,cmap+6+8*i);
				int offset=cmap+(int)u32(d,cmap+8+8*i);
				int format=u16(d,offset);
				bool unicode=platform==0||(platform==3&&(encoding==1||encoding==10));
				// Platform 0 or Windows encoding 1 or 10 counts as Unicode. Because 12 is greater
				// than 4, a format 12 subtable wins over format 4 whatever their order.
				if(unicode && (format==12||format==4) && format>bestFormat){
					best=offset;
					bestFormat=format;
				}
			}
			if(best<0) return;
			SortedSet<int> set=new SortedSet<int>();
			if(bestFormat==12){
				long groups=u32(d,best+12);
				for(long g=0;g<groups;g++){
					int p=best+16+(int)(12*g);
					long start=u32(d,p);
					long end=u32(d,p+4);
					long glyph=u32(d,p+8);
					for(long c=start;c<=end;c++){
						// Glyph 0 is the missing-glyph box, so a code point that maps to it is not
						// counted.
						if(glyph+c-start!=0) set.Add((int)c);
					}
				}
			}else{
				int segX2=u16(d,best+6);
				int ends=best+14;
				int starts=ends+segX2+2;
				int deltas=starts+segX2;
				int rangeOffsets=deltas+segX2;
				for(int s=0;s<segX2;s+=2){
					int end=u16(d,ends+s);
					int start=u16(d,starts+s);
					int delta=u16(d,deltas+s);
					int ro=u16(d,rangeOffsets+s);
					for(int c=start;c<=end && c!=0xffff;c++){
						int glyph;
						if(ro==0){
							glyph=(c+delta)&0xffff;
						}else{
							// A nonzero idRangeOffset is relative to its own slot in the array, so
							// the glyph index is read from the glyph array, and a nonzero result
							// still gets idDelta added modulo 65536.
							glyph=u16(d,rangeOffsets+s+ro+2*(c-start));
							if(glyph!=0) glyph=(glyph+delta)&0xffff;
						}
						if(glyph!=0) set.Add(c);
					}
				}
			}
			chars=new int[set.Count];
			set.CopyTo(chars);
		}

		/// <summary>The code points the font maps to a glyph, in ascending order.</summary>
		public int[] getChars(){
			return chars;
		}

		private static int u16(byte[] d,int p){
			return (d[p]<<8)|d[p+1];
		}

		private static long u32(byte[] d,int p){
			return ((long)d[p]<<24)|((long)d[p+1]<<16)|((long)d[p+2]<<8)|d[p+3];
		}
	}
}
