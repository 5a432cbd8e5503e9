/*
 * Wraps a Uri as the identity of a server, one of its cameras or a camera pin, with the hierarchy
 * held in the path. A server marker is built from scheme, host and port; a camera marker resolves
 * "cam/{id}" against it; pin markers append "/inPin/{id}" or "/outPin/{id}" to the camera's text.
 * Equality and hashing follow the wrapped Uri, and Host, Port and ServerType are read back from it
 * for IsSameServer.
 */
using System;
using System.Runtime.Serialization;

namespace OrionIntegration.Types
{
    /// <summary>
    /// Represents unique entity ID
    /// </summary>
    public sealed class Marker : IEquatable<Marker>
    {
        /// <summary>
        /// The only member marked for data contract serialization; OriginalHost and the derived
        /// properties are excluded.
        /// </summary>
        [DataMember(Name = "Uri", EmitDefaultValue = false)]
        private readonly Uri _uri;

        internal const string CameraChar = "cam";
        internal const string InPinChar = "inPin";
        internal const string OutPinChar = "outPin";

        /// <summary>
        /// Gets the host
        /// </summary>
        [IgnoreDataMember]
        public string Host
        {
            get
            {
                // Empty when ForServer had to place the host string in the path, so the path
                // stands in for it.
                if (!String.IsNullOrEmpty(_uri.Host))
                {
                    return _uri.Host;
                }

                return _uri.LocalPath;
            }
        }

        /// <summary>
        /// Gets original host (without resolving to IP address)
        /// </summary>
        [IgnoreDataMember]
        public string OriginalHost { get; private set; }

        /// <summary>
        /// Gets the port
        /// </summary>
        [IgnoreDataMember]
        public int? Port
        {
            get
            {
                // Uri.Port is -1 when the URI has no port and its scheme has no default port, e.g.
                // after ForServer was given port 0 with a custom scheme.
                if (_uri.Port < 0)
                {
                    return null;
                }

                return _uri.Port;
            }
        }

        /// <summary>
        /// Gets the server type
        /// </summary>
        [IgnoreDataMember]
        public string ServerType
        {
            get { return _uri.Scheme; }
        }

        /// <summary>
        /// Gets internal URI object
        /// </summary>
        [IgnoreDataMember]
        internal Uri Uri
        {
            get { return _uri; }
        }

        internal Marker(Uri uri)
        {
            _uri = uri;
        }

        public override string ToString()
        {
            return _uri.ToString();
        }

        public bool Equals(Marker other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Uses Uri equality, not reference equality, so markers built separately for the same
            // address match.
            return _uri == other.Uri;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((Marker) obj);
        }

        public override int GetHashCode()
        {
            return _uri?.GetHashCode() ?? 0;
        }

        public static bool operator ==(Marker left, Marker right)
        {
            // Static object.Equals handles null operands, so two nulls are equal, before calling
            // Equals(object).
            return Equals(left, right);
        }

        public static bool operator !=(Marker left, Marker right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// Represents emptyMarker
        /// </summary>
        public static readonly Marker Empty = new Marker(new Uri("app://null"));

        /// <summary>
        /// Creates marker for whole server
        /// </summary>
        public static Marker ForServer(string scheme, string host, int port)
        {
            Uri uri;
            // Port 0 means no port; -1 makes UriBuilder leave it out.
            var uriPort = port == 0 ? -1 : port;
            try
            {
                var uriBuilder = new UriBuilder(scheme, host, uriPort);
                uri = uriBuilder.Uri;
            }
            catch
            {
                var uriBuilder = new UriBuilder(scheme, "", uriPort, host);
                uri = uriBuilder.Uri;
            }
            return new Marker(uri) {OriginalHost = host};
        }

        /// <summary>
        /// Creates marker for video source
        /// </summary>
        public static Marker ForCamera(Marker serverMarker, int channelID)
        {
            var marker = new Marker(new Uri(serverMarker._uri, $"{CameraChar}/{channelID}"));
            marker.OriginalHost = serverMarker.OriginalHost;
            return marker;
        }

        /// <summary>
        /// Creates marker for camera input pin
        /// </summary>
        public static Marker ForCameraInPin(Marker cameraMarker, int pinID)
        {
            // Plain concatenation keeps the whole camera path: ".../cam/5" with pin 2 becomes
            // ".../cam/5/inPin/2".
            return new Marker(new Uri(cameraMarker._uri?.ToString() + $"/{InPinChar}/{pinID}"));
        }

        /// <summary>
        /// Creates marker for camera output pin
        /// </summary>
        public static Marker ForCameraOutPin(Marker cameraMarker, int pinID)
        {
            return new Marker(new Uri(cameraMarker._uri?.ToString() + $"/{OutPinChar}/{pinID}"));
        }

        /// <summary>
        /// Compares markers on server 
        /// </summary>
        /// <param name="x">first marker</param>
        /// <param name="y">second marker</param>
        public static bool IsSameServer(Marker x, Marker y)
        {
            // Paths are ignored, so a camera or pin marker matches its server's marker; Host is
            // the resolved value, not OriginalHost.
            return x.Host == y.Host && x.Port == y.Port && x.ServerType == y.ServerType;
        }
    }
}
