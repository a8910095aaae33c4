/*
 * Token sequence given as a vector, with a parent sequence and a mapping of positions into it.
 */
using System;
using com.belrabex.std;
using com.belrabex.tokens;
namespace com.belrabex.tokens
{
	public interface Tokens
	{
		Array<Object> getVector();
		
		Tokens getParent();
		
		long[] getParentPositions(long a, long b);
		
		String toStringPosition(long a, long b);
	}
}
