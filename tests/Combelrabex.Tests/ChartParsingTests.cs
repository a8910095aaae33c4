/*
 * Checks the chart parser. Its main program must print exactly one parse tree for its built-in
 * input, and a grammar text whose last rule ends in a word must load within five seconds into a
 * rule with two right-hand symbols.
 */
using System;
using System.IO;
using Xunit;

// Tests capture Console output, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ChartParsingTests
{
	[Fact]
	public void mainParsesSinXSquared()
	{
		StringWriter output = new StringWriter();
		TextWriter saved = Console.Out;
		Console.SetOut(output);
		try { com.belrabex.chartparsing.Main.main(new string[0]); }
		finally { Console.SetOut(saved); }
		Assert.Equal("0:expression( 4:plus( 8:times( 9:power( 12:app( 20:function( `sin` ) 14:atom( `(` 0:expression( 4:plus( 8:times( 11:power( 13:app( 16:atom( `x` ) ) ) ) ) ) `)` ) ) `^` 11:power( 13:app( 15:atom( `2` ) ) ) ) ) ) )",
			output.ToString().Trim());
	}

	[Fact]
	public void grammarTextEndingInAWordLoads()
	{
		com.belrabex.chartparsing.GrammarSequentialBuilder b = new com.belrabex.chartparsing.GrammarSequentialBuilder();
		// Loading runs on a worker task and is waited on for 5000 ms, so a load that never ends
		// fails the test instead of hanging the run.
		Assert.True(System.Threading.Tasks.Task.Run(() => b.loadString("e ::= a b")).Wait(5000), "loading did not end");
		Assert.Equal(2, b.rules[0].rhs.Length);
	}
}
