/*
 * Groups six DoDisplay objects, each created new with every instance, so separate instances never
 * start out sharing one.
 */
namespace fi.zenleren.EMVLumoUtil
{
	public class ChangeableTexts
	{
		public ChangeableTexts()
		{}
		public DoDisplay PreBonusCardText = new DoDisplay();
		public DoDisplay PrePaycardText = new DoDisplay();
		public DoDisplay OKText = new DoDisplay();
		public DoDisplay NOKText = new DoDisplay();
		public DoDisplay WaitingWithBonusCardText = new DoDisplay();
		public DoDisplay WaitingWithPaycardText = new DoDisplay();
	}
}
