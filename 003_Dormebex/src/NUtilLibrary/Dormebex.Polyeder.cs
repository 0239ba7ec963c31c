using System;


namespace Dormebex.NUtilLibrary
{
    public enum eCSGOperator
    {
        Unknown             = 0,
        Root                = 1,    //Der Anfang einer CSG-Sequenz
        First               = 2,    //Restriction: "Zeichne die geometrie mit FirstOp"
        Union               = 3,    //Restriction: "Zeichne die geometrie mit UnionOp"
        Intersection        = 4,    //Restriction: "Zeichne die geometrie mit IntersectOp"
        Difference          = 5,    //Restriction: "Zeichne die geometrie mit DifferenceOp"
        Adding              = 6,    //Restriction:  Spezialbehandlung: siehe "EditObjectCSG::AddObject"
        Cut                 = 7     //Restriction:  Spezialbehandlung
    }

    public enum eGeometryObjects
    {
        UnknownGeometry     = 0,
        PolyederGeometry    = 3,    // Polyeder Geometrie
        CSGObjectGeometry   = 7     // CSG Liste für PolyederGeometryObjects
    };

    /// <summary>
    /// Byte-sized so it can be cast directly from the SqlByte compression arguments. 0 (Default) is
    /// used when such an argument is null.
    /// </summary>
    public enum BinaryCompress : byte
    {
        Default = 0,
        GZipStream = 1,
        ProtoBuf = 2,
        Gltf = 3,
    }

    /// <summary>
    /// Single-bit values that can be combined. Bits 2 to 11 and others in between are not assigned
    /// here.
    /// </summary>
    [Flags]
    public enum PolyederType
    {
        None                    = 0,
        Selectable              = 1 << 0,
        Transparent             = 1 << 1,
        Element                 = 1 << 12,
        SubElement              = 1 << 13,
        Bubble                  = 1 << 15,
        Reinforcement           = 1 << 16,
        Axis                    = 1 << 17,
        BackfaceCulling         = 1 << 27,
        DecimatedAsTube         = 1 << 28,
        DecimatedGeneral        = 1 << 29,
    };

    // Status-Codes fuer das Fehler-Reporting der CElement Methoden
    public enum eElementReportErrorCode
    {
        /// <summary>
        /// 0 means no error, and 99 is the catch-all code for trouble of unknown kind.
        /// </summary>
        Status_NO_TROUBLE = 0,
        Status_TROUBLE_WITH_ELIMINATING_UNUSED_POINTS = 1,
        Status_TROUBLE_WITH_ELIMINATING_UNUSED_EDGES = 2,
        Status_TROUBLE_WITH_ELIMINATING_DOUBLE_EDGES = 3,
        Status_TROUBLE_WITH_ELIMINATING_OVERLAPPING_EDGES = 4,
        Status_TROUBLE_WITH_MERGEING_EDGES = 5,
        Status_TROUBLE_WITH_ELIMINATING_OPEN_FACES = 6,
        Status_TROUBLE_WITH_MERGEING_FACES = 7,
        Status_TROUBLE_WITH_NORMAL_HEALING = 8,
        Status_TROUBLE_WITH_EXTRA_HEALING = 9,
        Status_TROUBLE_WITH_IDENTICAL_POINTS = 10,
        Status_TROUBLE_WITH_IDENTICAL_EDGES = 11,
        Status_TROUBLE_WITH_WARPED_FACE = 12,
        Status_TROUBLE_WITH_TOO_MANY_POINTS = 13,
        Status_TROUBLE_WITH_TOO_MANY_EDGES = 14,
        Status_TROUBLE_WITH_TOO_MANY_FACES = 15,
        Status_UNKNOWN = 99
    }
}
