/*
 * Declares no members of its own; all of them come from PlayHistoryRecord.
 */
namespace BraroNo.Models
{
	public class IndicatePlayQueueInfo : PlayHistoryRecord
	{
	}
}
