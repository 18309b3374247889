/*
 * Serializable public-field record carrying alert settings with protocol, world, seed and player
 * values.
 */
using System;

namespace ValheimWayfinder;

[Serializable]
public sealed class AlertSettingsRequest
{
  public int protocol;
  public string worldId;
  public string seed;
  public string playerId;
  public AlertSettings settings;
}
