/*
 * Copies the Id, Hash, Name, TagCombinations and BillableFilterType of a SharedReport into a flat
 * object with required members.
 */
using Oblatix.ManicTime.Server.SharedReports;

namespace Oblatix.ManicTime.Server.UserDataMoving.Target
{
	public class SharedReportResource
	{
		public required int Id { get; set; }
		public required string Hash { get; set; }
		public required string Name { get; set; }
		public required string[] TagCombinations { get; set; }
		public required int BillableFilterType { get; set; }

		/// <summary>
		/// Create reads five properties of the given report, so a null report throws
		/// NullReferenceException when the first one is read.
		/// </summary>
		public static SharedReportResource Create(SharedReport sharedReport)
		{
			return new()
			{
				Id = sharedReport.Id,
				Hash = sharedReport.Hash,
				Name = sharedReport.Name,
				TagCombinations = sharedReport.TagCombinations,
				BillableFilterType = sharedReport.BillableFilterType
			};
		}
	}
}
