using System;
using UnityEngine;

public static class VersionUpgrader
{
	/// <summary>
	/// Must run before anything reads the schema version. A missing saved version means a first run
	/// or the first public beta.
	/// </summary>
	public static void ApplyUpgrades_CallOnUIThread()
	{
		// System.Version throws on a badly formed bundle version string.
		Version bundleVersion = new Version(BuildInfo.Current.BundleVersion);
		Version dataVersion = UnityPrefs.CurrentSchemaBundleVersion != null
			? new Version(UnityPrefs.CurrentSchemaBundleVersion) : null;

		// Add new code in here to migrate CurrentSchemaBundleVersion versions
		// of the data schema up to BuildInfo.Current.BundleVersion

		if (UnityPrefs.FirstInstalledBundleVersion == null)
		{
			UnityPrefs.FirstInstalledBundleVersion = bundleVersion.ToString();
		}

		// Version overrides != to compare by value, so equal versions skip the upgrade.
		if (dataVersion != bundleVersion)
		{
			if (dataVersion == null)
				ApplyUpgrades_SpecialCaseForFirstRunOrUpgradingFromFirstPublicBeta();
			else
				ApplyUpgrades(dataVersion);

			// The version is recorded at once, even though upgrades queued on the background
			// worker may not have finished.
			UnityPrefs.CurrentSchemaBundleVersion = bundleVersion.ToString();
		}

		// Runs on every launch, after any upgrade task queued above on the same worker.
		BackgroundWorker.Instance.ExecuteBackgroundTask(() =>
		{
			GameDb.Instance.ApplyAnyOutstandingMigrations();
		});
	}

	static void ApplyUpgrades(Version fromExistingSchemaVersion)
	{
		BackgroundWorker.Instance.ExecuteBackgroundTask(() => {
			GameDb.Instance.PerformSchemaAndDataUpgrades(fromExistingSchemaVersion);
		});
	}

	// Runs when no schema version has been recorded yet, i.e. on a first run or when
	// upgrading from the first public beta, which didn't record one.

	static void ApplyUpgrades_SpecialCaseForFirstRunOrUpgradingFromFirstPublicBeta()
	{
		if (UnityPrefs.GetCurrentCarCodeForMenu().Model.PrefabName == CarPrefabName.TinyCityCar)
		{
			// We removed the Mini from the store as a base model and always gave it away IAPed, and
			// the beta version naively left it as the default. Switch this to the hatch for those
			// people, so they get a fairer indication of the on-track cars.
			var hatch = CarModels.Find(CarPrefabName.HatchbackCar, true);
			UnityPrefs.SetCurrentCarCodeForMenu(new CarCode(hatch, hatch.DefaultPaintStyle));
		}

		BackgroundWorker.Instance.ExecuteBackgroundTask(() => {
			// Don't create a new empty DB if they've never run yet on this device. This
			// could be their first run ever, or they could be a returning user with
			// data in the cloud and a new device (or a device wipe).
			if (GameDb.Instance.DatabaseExists())
			{
				// Upgrade an existing DB from the first public beta's schema
				GameDb.Instance.PerformSchemaAndDataUpgrades(new Version("0.5.4"));
			}
		});
	}
}
