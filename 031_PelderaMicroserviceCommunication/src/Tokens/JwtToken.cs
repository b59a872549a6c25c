/*
 * Keeps a JWT in both raw and parsed form. The string constructor parses immediately with one
 * shared handler, so malformed input throws during construction. The other constructor takes its
 * raw text from an already-parsed token.
 */
using System.IdentityModel.Tokens.Jwt;

namespace Peldera.MicroserviceCommunication.Mvc.Tokens;

public sealed class JwtToken : Token
{
    private static readonly JwtSecurityTokenHandler JwtHandler = new();
    public JwtSecurityToken ParsedToken { get; private set; }   
    public override string Value { get; protected init; }

    public JwtToken(string jwt)
    {
        Value = jwt;
        ParsedToken = JwtHandler.ReadJwtToken(jwt); 
    }
    
    public JwtToken(JwtSecurityToken token)
    {
        Value = token.RawData;
        ParsedToken = token; 
    }
    
}
