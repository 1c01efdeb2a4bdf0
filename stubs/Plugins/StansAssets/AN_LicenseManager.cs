// Stand-in for Stan's Assets' AN_LicenseManager: the app licence check, which always answers that the licence is not valid.
using System;

public class AN_LicenseManager : SA_Singleton<AN_LicenseManager>
{
	public static Action<AN_LicenseRequestResult> OnLicenseRequestResult;

	public void StartLicenseRequest()
	{
		OnLicenseRequestResult?.Invoke(AN_LicenseRequestResult.NOT_LICENSED);
	}
}
