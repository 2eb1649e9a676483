using System.Collections.Generic;

namespace D2.Rules.Map;

/// <summary>
/// Слагаемые дипломатического счета — <c>DP_*</c> из DPLOMACY.DBF
/// (Externs.cpp:571-625). Графа <c>Neutral</c> в DBF одна на все триггеры;
/// какую роль играет ее значение в каждом случае, решает код боя
/// (*Attacked_Neutral_Player*, Combat.cpp:6501-6514, ADDON_3.md #13).
///
/// Жить вместе, не сражаясь, тоже стоит счета: <b>Peace</b> — союзнику и мир,
/// а <b>War</b> — наложить на него руки, и то и другое — целиком
/// *Player_Attitude* (Combat.cpp:7586-7603). Меняет расположение и сама
/// смена состояния: пакт, разрыв и отказ (*Player_Diplomacy*,
/// Combat.cpp:9400-9632), а еще «напасть на мир» и «сжечь жезл соперника».
/// </summary>
public sealed record DiplomacyRules(
    /// <summary>Очков расположения, выдаваемые за <b>мир</b> (<c>DP_PeaceAtt</c>).</summary>
    int Peace,
    /// <summary>…и снимаемые за <b>войну</b> (<c>DP_WarAtt</c>).</summary>
    int War,
    /// <summary>
    /// Порог «нейтрален» (<c>DP_Neutral</c>), 0–100: счет ниже — уже враг,
    /// выше — дороже сносить чужие жезлы. Он же порог ранга Defend
    /// (<c>&gt;= DiplomacyRange</c>, Combat.cpp:7283).
    /// </summary>
    int Neutral,
    /// <summary>Золотых монет выкупа за очко расположения (<c>DP_GP_Att</c>).</summary>
    int GoldPerPoint,
    /// <summary>Вступление в союз (<c>DEVELOP</c>, статья 2)…</summary>
    int MakeAlly,
    /// <summary>Денонсация пакта (<c>DEVELOP</c>, статья 3)…</summary>
    int BreakAlly,
    /// <summary>Отказ от предложения вступить (<c>Player_Refuse_Ally_Request</c>).</summary>
    int RefuseAlly,
    /// <summary>Нападение на мир (<c>Attack_The_Peace_With</c>).</summary>
    int AttackAtPeace,
    /// <summary>Захват непобежденного отряда (<c>Take_Without_Battle_Attitude_Adv</c>).</summary>
    int AttackStack,
    /// <summary>Штурм небитого <b>города</b> (<c>Player_Assaults</c>).</summary>
    int AttackFort,
    /// <summary>
    /// Сжигание жезла соперника (<c>Cause_Rod_Neg_DP</c>).
    /// </summary>
    int RodDestroyed,
    /// <summary>Подарок от правителя (<c>PL_AID_Attitude</c>).</summary>
    int NobleAction)
{
    /// <summary>
    /// Vanilla (config.ASM, graphics.dbf): мир 100, война 33, нейтралитет 66,
    /// 50 монет за очко; пакт 100, разрыв 10, отказ 50; нападение на мир 66,
    /// штрафы -7/-10/-15/-5.
    /// </summary>
    public static readonly DiplomacyRules Vanilla = new(
        Peace: 100, War: 33, Neutral: 66, GoldPerPoint: 50,
        MakeAlly: 100, BreakAlly: 10, RefuseAlly: 50,
        AttackAtPeace: 66, AttackStack: -7, AttackFort: -10, RodDestroyed: -15, NobleAction: -5 /* DP_NobAction: -5 (Externs.cpp:611) */);
}

/// <summary>Перемена счета пары рас (<c>Att_Mod</c>, Combat.cpp:9360-9372).</summary>
public readonly record struct RelationPairChange(int Race1, int Race2, uint Before, uint After);

/// <summary>
/// Перемена дипломатии одного действия: таблица отношений целиком
/// (<see cref="Relations"/>) и список перемен пар (<see cref="Changed"/>).
/// <c>null</c> у <see cref="Changed"/> означает, что счет не дрогнул вовсе
/// (<c>Att_Mod</c>, ранний <c>return</c>).
/// </summary>
public sealed record RelationsChange(IReadOnlyList<Relation> Relations, IReadOnlyList<RelationPairChange>? Changed);

/// <summary>
/// Что вышло из одной денонсации пакта, как в <c>Check_Break_Alliance()</c>:
/// перемена счета и число сорванных пактов.
/// </summary>
public sealed record AllianceBreak(RelationsChange Change, int QtyBreaks);
