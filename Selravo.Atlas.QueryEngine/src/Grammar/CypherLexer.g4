// Cypher lexer for the Atlas query engine (openCypher with this engine's additions:
// =~, IS TYPE / IS INSTANCE / IS ANY, shortestPath / allShortestPaths).
// The C# it produces lives in ../Generated; see README for how to regenerate it.
lexer grammar CypherLexer;

options { caseInsensitive = true; }

channels { COMMENTS }

// Operators and punctuation
ASSIGN             : '=';
ADD_ASSIGN         : '+=';
REGEX_MATCH        : '=~';
LE                 : '<=';
GE                 : '>=';
GT                 : '>';
LT                 : '<';
NOT_EQUAL          : '<>';
RANGE              : '..';
SEMI               : ';';
DOT                : '.';
COMMA              : ',';
LPAREN             : '(';
RPAREN             : ')';
LBRACE             : '{';
RBRACE             : '}';
LBRACK             : '[';
RBRACK             : ']';
SUB                : '-';
PLUS               : '+';
DIVIDE             : '/';
MODULO             : '%';
CARET              : '^';
MULT               : '*';
COLON              : ':';
STICK              : '|';
DOLLAR             : '$';

// Keywords
CALL               : 'CALL';
YIELD              : 'YIELD';
FILTER             : 'FILTER';
EXTRACT            : 'EXTRACT';
COUNT              : 'COUNT';
ANY                : 'ANY';
NONE               : 'NONE';
SINGLE             : 'SINGLE';
ALL                : 'ALL';
ASC                : 'ASC';
ASCENDING          : 'ASCENDING';
BY                 : 'BY';
CREATE             : 'CREATE';
DELETE             : 'DELETE';
DESC               : 'DESC';
DESCENDING         : 'DESCENDING';
DETACH             : 'DETACH';
EXISTS             : 'EXISTS';
LIMIT              : 'LIMIT';
MATCH              : 'MATCH';
MERGE              : 'MERGE';
ON                 : 'ON';
OPTIONAL           : 'OPTIONAL';
ORDER              : 'ORDER';
REMOVE             : 'REMOVE';
RETURN             : 'RETURN';
SET                : 'SET';
SKIP_W             : 'SKIP';
WHERE              : 'WHERE';
WITH               : 'WITH';
UNION              : 'UNION';
UNWIND             : 'UNWIND';
AND                : 'AND';
AS                 : 'AS';
CONTAINS           : 'CONTAINS';
DISTINCT           : 'DISTINCT';
ENDS               : 'ENDS';
IN                 : 'IN';
IS                 : 'IS';
NOT                : 'NOT';
OR                 : 'OR';
STARTS             : 'STARTS';
XOR                : 'XOR';
FALSE              : 'FALSE';
TRUE               : 'TRUE';
NULL_W             : 'NULL';
CASE               : 'CASE';
WHEN               : 'WHEN';
THEN               : 'THEN';
ELSE               : 'ELSE';
END                : 'END';
TYPE_KW            : 'TYPE';
INSTANCE_KW        : 'INSTANCE';
SHORTEST_PATH      : 'SHORTESTPATH';
ALL_SHORTEST_PATHS : 'ALLSHORTESTPATHS';

// Names and literals
ID                 : Letter (Letter | [0-9])*;
ESC_LITERAL        : '`' ~'`'* '`';
CHAR_LITERAL       : '\'' (~['\\\r\n] | EscapeSequence)* '\'';
STRING_LITERAL     : '"' (~["\\\r\n] | EscapeSequence)* '"';
DIGIT              : Digits ('.' Digits)? ExponentPart?;

WS                 : [ \t\r\n\u000C]+ -> channel(HIDDEN);
COMMENT            : '/*' .*? '*/' -> channel(COMMENTS);
LINE_COMMENT       : '//' ~[\r\n]* -> channel(COMMENTS);

// Any other character reaches the parser as a token of its own, so it fails as a syntax error
// instead of being dropped.
ERRCHAR            : .;

fragment EscapeSequence
    : '\\' [btnfr"'\\]
    | '\\' 'u' HexDigit HexDigit HexDigit HexDigit
    ;

fragment Digits       : [0-9]+;
fragment ExponentPart : 'e' [+-]? Digits;
fragment HexDigit     : [0-9a-f];
fragment Letter
    : [a-z_]
    | ~[\u0000-\u007F\uD800-\uDBFF]
    | [\uD800-\uDBFF] [\uDC00-\uDFFF]
    ;
