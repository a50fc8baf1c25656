namespace Oblatix.ManicTime.Shared.SystemInformation
{
    /// <summary>
    /// The environment (an installation on one device) a timeline belongs to.
    /// </summary>
    public class SystemEnvironment
    {
        public string EnvironmentId { get; set; }
        public string DeviceName { get; set; }
    }
}
