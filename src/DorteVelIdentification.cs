namespace Zalrotor.Oscilloscope
{
    /// <summary>
    /// An identification structure specific to oscilloscopes.
    /// </summary>
    public struct DorteVelIdentification
    {
        public string Manufacturer;
        public string Model;
        public string SerialNumber;
        public string FirmwareRevision;
        public string SoftwareRevision;
        public DorteVelSeries Series;

        /// <summary>
        /// The constructor sets some default values in the Identification structure
        /// that are updated when the driver can communicate with the device and 
        /// identify itself.
        /// </summary>
        /// <param name="series"></param>
        public DorteVelIdentification(DorteVelSeries series)
        {
            // Creating the struct with default or a parameterless new skips these values and
            // leaves every string null.
            this.Manufacturer = "Zalrotor";
            this.Model = "DorteVel";
            this.SerialNumber = "00000000";
            this.FirmwareRevision = "1.0";
            this.SoftwareRevision = "1.0";
            this.Series = series;
        }

        /// <summary>
        /// Returns a comma separated string that contains the manufacturer name,
        /// model, serial number, software revision, and DorteVel series designation
        /// for the connected oscilloscope.
        /// </summary>
        /// <returns>A string containing the manufacturer name, model, serial number, 
        /// software revision, and DorteVel series designation for the connected 
        /// oscilloscope separated by commas.</returns>
        public override string ToString()
        {
            // FirmwareRevision is not written, so the fields are manufacturer, model, serial,
            // software revision and series; with the constructor defaults the output begins
            // "Zalrotor,DorteVel,00000000,1.0,".
            return string.Format("{0},{1},{2},{3},{4}",
                this.Manufacturer,
                this.Model,
                this.SerialNumber,
                this.SoftwareRevision,
                this.Series.ToString());
        }
    }
}
