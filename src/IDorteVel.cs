/*
 * Top-level instrument interface: it clears the interface, queries capabilities and errors, and
 * exposes the acquisition, horizontal and trigger subsystems.
 */
using System.Collections.Generic;

namespace Zalrotor.Oscilloscope
{
    public interface IDorteVel
    {
		void ClearInterface();

        DorteVelCapabilities QueryCapabilities();

        /// <summary>
        /// Returns the error list, and passes the event status register back through the out
        /// parameter.
        /// </summary>
        List<DorteVelError> QueryError(out int eventStatusRegister);

        //Defining the Subsystem Interfaces
        IDorteVelAcquisition Acquisition { get; }
		IDorteVelHorizontal Horizontal	{ get; }
        IDorteVelTrigger Trigger	{ get; }
    }
}
