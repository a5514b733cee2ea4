/*
 * Defines a two-member enum whose values are First and Second.
 */
namespace BraroNo.Models
{
	public enum AgeGroupVal
	{
		First,
		Second
	}
}
