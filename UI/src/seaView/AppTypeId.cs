namespace seaView
{
    /// <summary>
    /// The kinds of application. Names are stored in AppSettings.xml and numbers in .lic files,
    /// so the values are fixed.
    /// </summary>
    public enum AppTypeId
    {
        ISA500 = 0,
        ISD4000 = 1,
        ISM3D = 2,
        ISA500HydroSurvey = 3,
        Fmd = 4,
        ISS360 = 5,
    }
}
