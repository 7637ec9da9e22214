/*
 * Plain data holder of four nullable flags, so each flag can be true, false or absent (null).
 */
namespace IppInstaller
{
    public class JobEndPjlCheck
    {
        public bool? DefaultsPSettingsJobEndPjl { get; set; }
        public bool? DefaultsPSettingsModelSelection { get; set; }
        public bool? InstallDefaultsPSettingsJobEndPjl { get; set; }
        public bool? InstallDefaultsPSettingsModelSelection { get; set; }
    }


}
