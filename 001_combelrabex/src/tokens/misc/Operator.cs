/*
 * Computes a result object from an operand and an array of arguments.
 */
using System;
namespace com.belrabex.tokens.misc
{
	public interface Operator
	{
		Object operate(Object op, Object[] args);
	}
}
