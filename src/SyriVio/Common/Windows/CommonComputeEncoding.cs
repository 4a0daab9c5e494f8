using System.Text;

namespace SyriVio.Common.Windows;

internal static class CommonComputeEncoding
{
    private const string AdmissionPrefix = "syrivio-common-compute-admission-proof-v2\ngames\n";

    /// <summary>
    /// The admission prefix, then the four fields, each ending in a line feed. Only printable
    /// ASCII is accepted in a field, so no field can forge another line.
    /// </summary>
    internal static byte[] InstallationAdmissionMessage(
        string installationId,
        string bodySha256,
        string timestamp,
        string nonce)
    {
        var message = new StringBuilder(AdmissionPrefix);
        foreach (var field in new[] { installationId, bodySha256, timestamp, nonce })
        {
            if (field.Any(static character => character is < ' ' or > '~'))
            {
                throw new ArgumentException("Invalid common compute admission field.");
            }
            message.Append(field).Append('\n');
        }
        return Encoding.ASCII.GetBytes(message.ToString());
    }
}
