/*
 * Startup modes the user can choose between: Comfort, Airbag or Cluster.
 */
namespace Comfort.Windows;

public enum StartupModeChoice
{
    Comfort,
    Airbag,
    Cluster,
}
