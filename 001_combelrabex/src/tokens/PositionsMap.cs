/*
 * Maps positions between two token sequences. Each add stores a pair of starts in leftPos and a
 * pair of ends in rightPos. get looks up a range in either direction, scanning from each end until
 * a stored key is found, and fills a missing end from the other end or from the whole range. max0
 * and max1 are running maxima of the first and second elements, shared by both lists, and bound
 * the upward scan.
 */
using System;
using com.belrabex.std;
namespace com.belrabex.tokens {
	public class PositionsMap {
		private Array<long[]> leftPos;
		private Array<long[]> rightPos;
		private long max0;
		private long max1;
		public PositionsMap() {
			this.leftPos = new Array<long[]>();
			this.rightPos = new Array<long[]>();
		}
		public void add(long a, long b, long c, long d) {
			this.addImpl(this.leftPos, a, c);
			this.addImpl(this.rightPos, b, d);
		}
		private void addImpl(Array<long[]> vec, long a, long b) {
			vec.push(new long[]{ a,b});
			if(vec.Length == 1) {
				this.max0 = a;
				this.max1 = b;
			} else {
				if(a > this.max0) {
					this.max0 = a;
				}
				if(b > this.max1) {
					this.max1 = b;
				}
			}
		}
		public long[] getOutter(long c, long d) {
			return this.get(c, d, false);
		}
		public long[] getInverse(long c, long d) {
			return this.get(c, d, true);
		}
		/// <summary>
		/// Example: after add(3, 5, 1, 2), getInverse(1, 2) finds 3 in leftPos for key 1 and 5 in
		/// rightPos for key 2, giving {3, 5}.
		/// </summary>
		public long[] get(long a, long b, bool inv) {
			if(a > b) {
				return this.get(b, a, inv);
			}
			long p0 = this.find(this.leftPos, a, 0, inv, false);
			if(p0 < 0) {
				p0 = this.find(this.rightPos, a, 0, inv, false);
			}
			long p1 = this.find(this.rightPos, b, inv ? this.max1 : this.max0, inv, true);
			if(p1 < 0) {
				p1 = this.find(this.leftPos, b, inv ? this.max1 : this.max0, inv, true);
			}
			if(p0 < 0 && p1 >= 0) {
				p0 = p1;
			}
			if(p1 < 0 && p0 >= 0) {
				p1 = p0;
			}
			if(p0 < 0 && p1 < 0) {
				p0 = 0;
				p1 = inv ? this.max1 : this.max0;
			}
			if(p0 <= p1) {
				return new long[]{ p0,p1};
			} else {
				return new long[]{ p1,p0};
			}
		}
		/// <summary>
		/// Steps one position at a time from a toward b, both ends included, and returns the value
		/// at the first key that has any match, or -1 if none does.
		/// </summary>
		private long find(Array<long[]> vec, long a, long b, bool inv, bool max) {
			long m = 0;
			bool fnd = false;
			int inc;
			bool equ;
			if(a < b) {
				inc = 1;
				equ = true;
			} else {
				inc = -1;
				equ = false;
			}
			long i = a;
			while((equ && i <= b) || (!equ && i >= b)) {
				long x = this.getImpl(vec, i, inv, max);
				if(x >= 0) {
					if(fnd) {
						m = this.maxMin(x, m, max);
					} else {
						m = x;
						fnd = true;
					}
				}
				long ret = fnd ? m : -1;
				if(ret >= 0) {
					return ret;
				}
				i += inc;
			}
			return fnd ? m : -1;
		}
		/// <summary>
		/// Without inv the key is element 0 and the result is element 1; with inv it is the
		/// reverse. Among several pairs with the same key it keeps the largest when max is set,
		/// else the smallest.
		/// </summary>
		private long getImpl(Array<long[]> vec, long x, bool inv, bool max) {
			long r = 0;
			bool f = false;
			int l = vec.Length;
			int k0;
			int k1;
			if(!inv) {
				k0 = 0;
				k1 = 1;
			} else {
				k0 = 1;
				k1 = 0;
			}
			int j = 0;
			while(j < l) {
				long[] kr = vec[j];
				if(kr[k0] == x) {
					if(f) {
						r = this.maxMin(r, kr[k1], max);
					} else {
						r = kr[k1];
						f = true;
					}
				}
				j++;
			}
			return f ? r : -1;
		}
		private long maxMin(long a, long b, bool max) {
			if(max) {
				return Math.Max(a, b);
			}
			return Math.Min(a, b);
		}
		/// <summary>
		/// Only the second element of each pair moves: values at or above from have offset added.
		/// </summary>
		public void shiftOutter(int from, int offset) {
			this.shiftOutterVec(this.leftPos, from, offset);
			this.shiftOutterVec(this.rightPos, from, offset);
		}
		private void shiftOutterVec(Array<long[]> a, int from, int offset) {
			int l = a.Length;
			int i = 0;
			while(i < l) {
				long[] kr = a[i];
				if(kr[1] >= from) {
					kr[1] = kr[1] + offset;
					a[i] = kr;
				}
				i++;
			}
		}
	}
}
