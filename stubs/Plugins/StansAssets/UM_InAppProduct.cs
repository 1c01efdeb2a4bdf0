// Stand-in for Stan's Assets' UM_InAppProduct: a store product with its localised price.
public class UM_InAppProduct
{
	public string id;
	public string Title;
	public float ActualPriceValue;
	public string LocalizedPrice;
	public string CurrencyCode;
	/// Consumable products are bought again and again; others come back on restore.
	public bool IsConsumable;

	public UM_InAppProduct(string id, string title, float price, bool isConsumable)
	{
		this.id = id;
		Title = title;
		ActualPriceValue = price;
		LocalizedPrice = "$" + price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
		CurrencyCode = "USD";
		IsConsumable = isConsumable;
	}
}
