/// <summary>
/// Signed certificates delivered by the server's <c>desktopHandshake</c>, as stored in a
/// <c>"certs"</c> object.
/// </summary>
public class HandshakeCerts
{
    public string gpl;

    public string nongpl;
}

/// <summary>
/// Decoded payload of a session-identity cert JWS.
/// </summary>
public class SessionCertClaims
{
    public string ephemeralPubKey;

    public string sessionId;

    public string productId;

    /// <summary>
    /// iat and exp are the standard JWT issued-at and expiry claims, held as numeric timestamps in
    /// a long.
    /// </summary>
    public long iat;

    public long exp;

    public string kid;

    /// <summary>
    /// aud is the standard JWT audience claim naming the token's intended recipient.
    /// </summary>
    public string aud;
}

/// <summary>
/// Protected header of a JWS: the signing algorithm and the id of the key that signed it.
/// </summary>
public class JwsHeader
{
    public string alg;

    public string kid;
}
