/*
 * Describes a shared report by id, hash, name, tag combinations and billable filter.
 */
namespace Oblatix.ManicTime.Server.SharedReports;

public record SharedReport(int Id, string Hash, string Name, string[] TagCombinations, int BillableFilterType);
