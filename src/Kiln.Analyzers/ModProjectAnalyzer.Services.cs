using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using Microsoft.CodeAnalysis;

namespace Kiln.Analyzers;

public sealed partial class ModProjectAnalyzer
{
    /// <summary>The file the SDK writes the value of KilnServices to, one name a line.</summary>
    const string ServicesFile = "kiln.services";

    /// <summary>The services the project declares in KilnServices, read from the kiln.services file the SDK hands the
    /// compiler; empty when there is none.</summary>
    static HashSet<string> Services(ImmutableArray<AdditionalText> files)
    {
        var declared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            if (!string.Equals(Path.GetFileName(file.Path), ServicesFile, StringComparison.OrdinalIgnoreCase)) continue;
            if (file.GetText()?.ToString() is not { } text) continue;
            foreach (var name in text.Split(new[] { '\r', '\n', ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                if (name.Trim().Length > 0) declared.Add(name.Trim());
        }
        return declared;
    }
}
