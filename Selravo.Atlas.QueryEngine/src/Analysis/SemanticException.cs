/*
 * Declares an exception type that only forwards its message to the base Exception.
 */
using System.Collections.Immutable;
using Selravo.Atlas.QueryEngine.Ast;
using Selravo.Atlas.Shared.Model;
using static Selravo.Atlas.QueryEngine.Analysis.SemanticAnalyzer;

#pragma warning disable CS0419 // ambiguous cref in doc comments

namespace Selravo.Atlas.QueryEngine.Analysis
{
    /// <summary>
    /// It adds no members, so catching it by type separates it from other exceptions.
    /// </summary>
    public class SemanticException(string message) : Exception(message)
    { }
}
