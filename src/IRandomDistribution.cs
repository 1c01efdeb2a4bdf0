/// <summary>
/// A source of random values drawn from some distribution (see Distribution).
/// </summary>
public interface IRandomDistribution<T> {
	T GetNext();
}
