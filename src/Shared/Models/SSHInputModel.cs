namespace ezsshShared.Models;

/// <summary>
/// One connection request. EndpointFull is what the user typed (user@endpoint); UserName and
/// Endpoint are filled from it when the input is validated.
/// </summary>
public class SSHInputModel
{
    public SSHInputModel(string endpointFull, string policyType, int certLength, string policyID, int port = 22, bool jit = false, bool agent = false)
    {
        EndpointFull = endpointFull;
        PolicyType = policyType;
        CertLength = certLength;
        PolicyID = policyID;
        Port = port;
        Jit = jit;
        Agent = agent;
    }

    public string EndpointFull { get; set; }
    public string UserName { get; set; } = "";
    public string Endpoint { get; set; } = "";
    public string PolicyType { get; set; }

    /// <summary>
    /// Hours the certificate is valid for.
    /// </summary>
    public int CertLength { get; set; }
    public string PolicyID { get; set; }
    public int Port { get; set; }
    public bool Jit { get; set; }
    public bool Agent { get; set; }
}
