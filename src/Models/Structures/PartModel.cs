using Microsoft.Maui.Graphics;
using System;

namespace CylaRex.Models.Structures
{
    /// <summary>Kind of component mounted on a structure part.</summary>
    public enum MountType
    {
        /// <summary>
        /// Mount types take numbers by position, so IR is 0 and Motor is 11.
        /// </summary>
        IR,
        Ultrasonic,
        Led,
        RgbLed,
        Buzzer,
        Servo,
        Lamp,
        Lcd,
        Button,
        Light,
        Smoke,
        Motor,
    }

    /// <summary>Type of structure component in the diagram.</summary>
    public enum PartType
    {
        /// <summary>Solid box — floor/platform.</summary>
        Box,
        /// <summary>Solid box — wall.</summary>
        Wall,
        /// <summary>Solid box — roof/ceiling.</summary>
        Roof,
        /// <summary>Cylinder — tree trunk, pipe, pillar.</summary>
        Cylinder,
        /// <summary>Thin plate — background, ground, claddings.</summary>
        Panel,
        /// <summary>Door panel.</summary>
        Door,
        /// <summary>Extruded shape.</summary>
        Extrusion,
    }
}
