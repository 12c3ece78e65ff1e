/*
 * One day's office and remote productivity percentages; either may be null.
 */
using System;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Workplace;

public record WorkplaceProductivityDay(
    DateOnly Date,
    double? OfficeProductivityPercentage,
    double? RemoteProductivityPercentage);
