namespace Fenbetix.Core.Setup;

using System.Collections.Generic;

/// <summary>
/// 환경 점검 리포트.
/// </summary>
public sealed record PreflightReport(
    IReadOnlyList<PreflightCheck> Checks,
    PreflightStatus Overall,
    string Summary,
    string RevisionNotice);
