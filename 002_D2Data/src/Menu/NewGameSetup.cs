using System;
using System.Collections.Generic;
using D2.Data.Game;
using D2.Data.Leaders;
using D2.Data.Play;

namespace D2.Data.Menu;

/// <summary>The record a complete game is begun from.</summary>
public sealed class NewGameSetup
{
  /// <summary>The scenario played.</summary>
  public ScenarioInfo Scenario { get; set; } = null!;
  /// <summary>The race of the player.</summary>
  public int Race { get; set; }
  /// <summary>The face (portrait) of the player.</summary>
  public int Face { get; set; }
  /// <summary>The default name of the player's lord.</summary>
  public string LordName { get; set; } = null!;
  /// <summary>The imported leader the player begins with, if any.</summary>
  public ExportedLeader? ImportedLeader { get; set; }
  /// <summary>The gold given to each player at the start.</summary>
  public int StartGold { get; set; }
  /// <summary>The mana each player starts the game with.</summary>
  public int StartMana { get; set; }
  /// <summary>The races the setup is limited to.</summary>
  public IReadOnlyList<int> RaceLimit { get; set; } = Array.Empty<int>();
  /// <summary>The rank of the player's lord; 1 by default.</summary>
  public int LordCategory { get; set; } = 1;
  /// <summary>The difficulty of the game; 1 by default.</summary>
  public int Difficulty { get; set; } = 1;
  /// <summary>The further human players sharing the device, in order; empty for a single player.</summary>
  public IReadOnlyList<HotseatSeat> Hotseat { get; set; } = Array.Empty<HotseatSeat>();
  /// <summary>Whether the menu hosts a hotseat game.</summary>
  public bool HotseatMenu { get; set; }
  /// <summary>The save file the game is loaded from.</summary>
  public string LoadPath { get; set; } = null!;
  /// <summary>Whether the game is played as part of a saga.</summary>
  public bool Saga { get; set; }
  /// <summary>The campaign's control records, if any.</summary>
  public CampaignRun? Campaign { get; set; }
  /// <summary>What the game carries over from a previous scenario, if anything.</summary>
  public CarryOver? Carry { get; set; }
}

/// <summary>One further human player sharing the device.</summary>
/// <param name="Race">The player's own race.</param>
/// <param name="Name">The name the lord carries by default.</param>
/// <param name="Face">The player's face (portrait).</param>
/// <param name="LordCategory">The rank of the player's lord.</param>
/// <param name="Leader">The imported leader the player keeps; null keeps none.</param>
public sealed record HotseatSeat(int Race, string Name, int Face, int LordCategory, ExportedLeader? Leader = null);
