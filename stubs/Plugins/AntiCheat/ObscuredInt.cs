// Stand-in for the Anti-Cheat Toolkit's ObscuredInt: here a plain int, converting to and from int implicitly.
namespace CodeStage.AntiCheat.ObscuredTypes
{
	public struct ObscuredInt
	{
		readonly int value;

		ObscuredInt(int value)
		{
			this.value = value;
		}

		public int Value
		{
			get { return value; }
		}

		public static implicit operator ObscuredInt(int value)
		{
			return new ObscuredInt(value);
		}

		public static implicit operator int(ObscuredInt obscured)
		{
			return obscured.value;
		}

		public override string ToString()
		{
			return value.ToString();
		}
	}
}
