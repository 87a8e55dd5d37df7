/*
 * Supplies migration steps, the target database kind and the latest database version.
 */
using System.Collections.Generic;

namespace Dorveren.MobileX.Common.Migration
{
	public interface IMigrationConfigurator
	{
		List<MigrationStep> MigrationStepsProvider();

		DatabaseType DatabaseType { get; set; }

		int GetLatestDatabaseVersion();
	}
}
