/*
 * Reads a VRM 1.0 model from a stream through VrmReader, with or without geometry, and rewraps the
 * listed parsing and range exceptions as an InvalidDataException that carries the original. Any
 * other exception passes through unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using DravoTix.VRMAvatarMod.Models;

namespace DravoTix.VRMAvatarMod.Vrm;

public static class VrmFile
{
    /// <summary>
    /// Builds without geometry and returns only the model's Info details.
    /// </summary>
    public static Details ReadDetails(Stream input, string? packageId = null)
        => Parse(input, packageId, false).Info;

    public static Model Read(Stream input, string? packageId = null)
        => Parse(input, packageId, true);

    private static Model Parse(Stream input, string? packageId, bool geometry)
    {
        try { using var reader = new VrmReader(input); return reader.Build(packageId, geometry); }
        catch (Exception exc) when (exc is JsonException or FormatException or OverflowException or
            InvalidOperationException or KeyNotFoundException or IndexOutOfRangeException or EndOfStreamException)
        { throw new InvalidDataException("Malformed VRM 1.0: " + exc.Message, exc); }
    }
}
