namespace Selravo.Atlas.QueryEngine.Ast
{
    /// <summary>
    /// Each enum takes values from 0 in listed order, so default(T) is the first member, e.g. Equal
    /// or Outgoing.
    /// </summary>
    public enum ComparisonOp { Equal, NotEqual, LessThan, GreaterThan, LessOrEqual, GreaterOrEqual }
    public enum ArithmeticOp { Add, Subtract, Multiply, Divide, Modulo }
    public enum RelationshipDirection { Outgoing, Incoming, Both }  // (a)-[]->(b), (a)<-[]-(b), (a)-[]-(b)
    public enum ListPredicateKind { All, Any, None, Single }
    /// <summary>Set when the query uses shortestPath/allShortestPaths syntax.</summary>
    public enum PathAlgorithm { None, ShortestPath, AllShortestPaths }
}
