namespace SlapNetwork.STUN.Client

{
    /// <summary>
    /// The outcome of STUN NAT detection. Cone NAT types keep one public mapping, which is what
    /// direct peer connections need. Symmetric NAT uses a new port for each destination, so direct
    /// connection there is hard.
    /// </summary>
    public enum STUN_NetType

    {

        /// <summary>

        /// UDP blocked. STUN may still work over TCP, but you need a new instance of STUN_Client for it.

        /// </summary>

        UdpBlocked,

        /// <summary>

        /// There are no firewalls or NATs between. Public IP and local IP are the same.

        /// </summary>

        OpenInternet,

        /// <summary>

        /// There is UDP firewall between.

        /// </summary>

        SymmetricUdpFirewall,

        /// <summary>

        /// From single public IP all requests return the same public IP and port. This is full cone NAT.

        /// </summary>

        FullCone,

        /// <summary>

        /// From single public IP requests to different public IPs return the same public IP and port. This is restricted cone NAT.

        /// </summary>

        RestrictedCone,

        /// <summary>

        /// From single public IP requests to different public IPs return the same public IP and port. This is port restricted cone NAT.

        /// </summary>

        PortRestrictedCone,

        /// <summary>

        /// From any public IP you get different local port. This is symmetric NAT.

        /// </summary>

        Symmetric

    }

}
