/*
 * Turns Cypher text into the AST: ANTLR lexes it and parses from the script rule, then
 * CypherAstBuilder visits the tree. Both error listeners throw CypherSyntaxException with line and
 * column, so the first syntax error ends parsing.
 */
using Antlr4.Runtime;
using Selravo.Atlas.QueryEngine.Ast;

namespace Selravo.Atlas.QueryEngine.Parsing;

public static class CypherQueryParser
{
    public static CypherQuery Parse(string cypher)
    {
        // Throws InvalidCastException when the text parses to a node that is not a CypherQuery.
        return (CypherQuery)ParseNode(cypher);
    }

    public static CypherNode ParseNode(string cypher)
    {
        var inputStream = new AntlrInputStream(cypher);
        var lexer = new CypherLexer(inputStream);
        var commonTokenStream = new CommonTokenStream(lexer);
        var parser = new CypherParser(commonTokenStream);

        // The default listeners are removed first, because ANTLR otherwise reports errors to the
        // console and recovers instead of failing.
        lexer.RemoveErrorListeners();
        lexer.AddErrorListener(new ThrowingLexerErrorListener());
        parser.RemoveErrorListeners();
        parser.AddErrorListener(new ThrowingErrorListener());

        var tree = parser.script();
        var builder = new CypherAstBuilder();
        return builder.Visit(tree);
    }

    /// <summary>
    /// Typed on int because lexer errors report the offending character code rather than a token.
    /// </summary>
    private sealed class ThrowingLexerErrorListener : IAntlrErrorListener<int>
    {
        public void SyntaxError(
            System.IO.TextWriter output,
            IRecognizer recognizer,
            int offendingSymbol,
            int line,
            int charPositionInLine,
            string msg,
            RecognitionException e)
        {
            throw new CypherSyntaxException($"Syntax error at line {line}:{charPositionInLine} - {msg}");
        }
    }
}

internal class ThrowingErrorListener : BaseErrorListener
{
    public override void SyntaxError(
        System.IO.TextWriter output,
        IRecognizer recognizer,
        IToken offendingSymbol,
        int line,
        int charPositionInLine,
        string msg,
        RecognitionException e)
    {
        throw new CypherSyntaxException($"Syntax error at line {line}:{charPositionInLine} - {msg}");
    }
}

public class CypherSyntaxException : Exception
{
    public CypherSyntaxException(string message) : base(message) { }
    public CypherSyntaxException(string message, Exception innerException) : base(message, innerException) { }
}
