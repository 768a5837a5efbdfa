/*
 * Runs the networked trader's behaviour each AI tick, keeping his lasting state on his ZDO so it
 * persists with the networked object. On first ticks it stores a random seed and a departure time.
 * Each tick then takes the first branch that applies: leaving once time is up, standing still
 * while a trade is running, walking to dropped food, or else alternating rest and wander near his
 * spawn point. A meal raises a counter and may add a discount through Stock, which the seed and
 * the sold and discounts strings feed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GoodTidings
{
  // The travelling trader: stays for a configured time, trades side-on to his customer, eats food dropped near him, then walks away.
  internal sealed class TraderAI : BaseAI
  {
    /// <summary>
    /// Key names for values kept on the ZDO; being internal, other classes can read and write them
    /// too.
    /// </summary>
    internal const string HomeKey = "GoodTidings.Home";
    internal const string LeaveAtKey = "GoodTidings.LeaveAt";
    internal const string LeavingKey = "GoodTidings.Leaving";
    internal const string TradeUntilKey = "GoodTidings.TradeUntil";
    internal const string HoodedKey = "GoodTidings.Hooded";
    internal const string MealsKey = "GoodTidings.Meals";
    internal const string DiscountsKey = "GoodTidings.Discounts";
    internal const string SeedKey = "GoodTidings.Seed";
    internal const string SoldKey = "GoodTidings.Sold";
    /// <summary>
    /// Kept in ticks so it can be added directly to the ZNet time ticks used for leaveAt.
    /// </summary>
    private static readonly long LeaveGrace = TimeSpan.FromSeconds(150).Ticks;
    internal const int MaxMeals = 3;

    /// <summary>
    /// Food prefabs he accepts, matched by shared item name in FindMeal; an empty list turns eating
    /// off.
    /// </summary>
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();

    private ItemDrop _meal;
    private float _mealSearch;
    private int _itemMask;
    /// <summary>
    /// Stays true across ticks of one trading spell, so the side-on direction is worked out only
    /// once per spell.
    /// </summary>
    private bool _trading;
    private bool _resting;
    private float _phase;     // how long the current rest, or wandering, lasts
    /// <summary>
    /// Direction he still has to turn towards; null when there is no customer, he is already
    /// roughly side-on, or the turn is done.
    /// </summary>
    private Vector3? _sideOn;

    /// <summary>
    /// Writes both keys because UpdateAI reloads m_spawnPoint from the spawn-point key each tick,
    /// and the leaving step reads home from HomeKey.
    /// </summary>
    internal void SetHome(Vector3 point)
    {
      m_spawnPoint = point;
      ZDO zdo = m_nview.GetZDO();
      zdo.Set(HomeKey, point);
      zdo.Set(ZDOVars.s_spawnPoint, point);
    }

    public override bool UpdateAI(float dt)
    {
      if (!base.UpdateAI(dt))
      {
        return false;
      }

      ZDO zdo = m_nview.GetZDO();
      long now = ZNet.instance.GetTime().Ticks;
      // Reloaded every tick so a spawn point written to the ZDO, such as the leaving target, takes
      // effect.
      m_spawnPoint = zdo.GetVec3(ZDOVars.s_spawnPoint, m_spawnPoint);
      // Zero means unset; int Random.Range excludes its maximum and starts at 1, so the stored
      // seed is never zero and is set only once.
      if (zdo.GetInt(SeedKey, 0) == 0)
      {
        zdo.Set(SeedKey, UnityEngine.Random.Range(1, int.MaxValue));
      }
      long leaveAt = zdo.GetLong(LeaveAtKey, 0L);
      // Zero means unset, so the deadline is fixed on the first tick; with 10 configured minutes,
      // leaveAt is now plus 6,000,000,000 ticks.
      if (leaveAt == 0L)
      {
        leaveAt = now + TimeSpan.FromMinutes(Plugin.TraderMinutes.Value).Ticks;
        zdo.Set(LeaveAtKey, leaveAt);
      }
      if (now >= leaveAt)
      {
        // Time is up: walk away from home, and vanish once far enough or after the grace period.
        Vector3 home = zdo.GetVec3(HomeKey, m_spawnPoint);
        // The flag makes the redirect and the farewell message happen only once.
        if (!zdo.GetBool(LeavingKey, false))
        {
          Vector3 away = transform.position - home;
          away.y = 0f;
          // If he stands on his home the direction is undefined, so his facing is used instead.
          if (away.sqrMagnitude < 1f)
          {
            away = transform.forward;
          }
          // The target lies 90 units out, beyond the 60-unit distance at which he is removed.
          m_spawnPoint = home + away.normalized * 90f;
          zdo.Set(ZDOVars.s_spawnPoint, m_spawnPoint);
          zdo.Set(LeavingKey, true);
          Player.MessageAllInRange(transform.position, 60f, MessageHud.MessageType.Center, Lines.Pick("goodtidings_trader_leaving"));
        }
        // Either condition removes him: more than 60 units from home horizontally, or 150 seconds
        // past leaveAt.
        if (Utils.DistanceXZ(transform.position, home) > 60f || now > leaveAt + LeaveGrace)
        {
          ZNetScene.instance.Destroy(gameObject);
          return true;
        }
        IdleMovement(dt);
        return true;
      }
      // A trade deadline in the future, set outside this class, keeps him still until it passes.
      if (zdo.GetLong(TradeUntilKey, 0L) > now)
      {
        // Trading: stand still and turn side-on to the customer.
        StopMoving();
        if (!_trading)
        {
          _trading = true;
          var customer = Player.GetClosestPlayer(transform.position, 15f);
          _sideOn = customer ? SideOn(customer.transform.position) : null;
        }
        if (_sideOn.HasValue)
        {
          Vector3 crossing = _sideOn.Value;
          LookAt(transform.position + crossing * 5f);
          // Within 8 degrees the target is cleared, so he stops turning and keeps that facing.
          if (IsLookingAt(transform.position + crossing * 5f, 8f))
          {
            _sideOn = null;
          }
        }
        return true;
      }
      // Clearing the flag lets the next trading spell pick a fresh side.
      _trading = false;
      if (Eat(dt, zdo))
      {
        return true;
      }
      // Alternate between resting near his spot and wandering.
      _phase -= dt;
      if (_phase <= 0f)
      {
        _resting = !_resting;
        _phase = _resting ? UnityEngine.Random.Range(20f, 45f) : UnityEngine.Random.Range(8f, 15f);
      }
      // He only rests within twice his random move range of the spawn point; farther out he keeps
      // moving even during a rest phase.
      if (_resting && Utils.DistanceXZ(transform.position, m_spawnPoint) < m_randomMoveRange * 2f)
      {
        StopMoving();
        return true;
      }
      IdleMovement(dt);
      return true;
    }

    /// <summary>
    /// Picks the horizontal perpendicular to the customer closer to his current facing; returns
    /// null if the customer is almost on top of him or he is already within 35 degrees of it.
    /// </summary>
    private Vector3? SideOn(Vector3 customer)
    {
      Vector3 toward = customer - transform.position;
      toward.y = 0f;
      if (toward.sqrMagnitude < 0.01f)
      {
        return null;
      }
      Vector3 right = Vector3.Cross(toward, Vector3.up).normalized;
      Vector3 left = -right;
      Vector3 crossing = Vector3.Dot(right, transform.forward) >= Vector3.Dot(left, transform.forward) ? right : left;
      return Vector3.Angle(transform.forward, crossing) > 35f ? crossing : null;
    }

    // Walks to a nearby dropped food item and eats it, up to MaxMeals times.
    private bool Eat(float dt, ZDO zdo)
    {
      // Returning false lets UpdateAI fall through to resting and wandering.
      if (m_consumeItems.Count == 0 || zdo.GetInt(MealsKey, 0) >= MaxMeals)
      {
        return false;
      }

      // The search runs at most every 4 seconds while no meal is targeted.
      _mealSearch -= dt;
      if (_meal == null && _mealSearch <= 0f)
      {
        _mealSearch = 4f;
        _meal = FindMeal(10f);
      }
      if (_meal == null)
      {
        return false;
      }
      // MoveTo reports arrival within 3.5 units; he then eats only once facing within 25 degrees
      // and RemoveOne succeeds, and returns true throughout so other behaviour waits.
      if (MoveTo(dt, _meal.transform.position, 3.5f, false))
      {
        LookAt(_meal.transform.position);
        if (IsLookingAt(_meal.transform.position, 25f) && _meal.RemoveOne())
        {
          _meal = null;
          ((Humanoid)m_character).m_consumeItemEffects.Create(transform.position, Quaternion.identity);
          m_animator.SetTrigger("consume");
          Fed(zdo);
        }
      }
      return true;
    }

    private ItemDrop FindMeal(float range)
    {
      // The item layer mask is looked up once and cached.
      if (_itemMask == 0)
      {
        _itemMask = LayerMask.GetMask("item");
      }
      ItemDrop closest = null;
      float closestDistance = float.MaxValue;
      foreach (Collider hit in Physics.OverlapSphere(transform.position, range, _itemMask))
      {
        ItemDrop item = hit.attachedRigidbody ? hit.attachedRigidbody.GetComponent<ItemDrop>() : null;
        // Skips drops without a valid network view and those whose name matches no listed food;
        // null entries in the list are ignored.
        if (item == null || item.GetComponent<ZNetView>().IsValid() == false ||
            !m_consumeItems.Exists(f => f && f.m_itemData.m_shared.m_name == item.m_itemData.m_shared.m_name))
        {
          continue;
        }
        float distance = Vector3.Distance(item.transform.position, transform.position);
        if (distance < closestDistance)
        {
          closest = item;
          closestDistance = distance;
        }
      }
      return closest;
    }

    private void Fed(ZDO zdo)
    {
      // The count lives on the ZDO; reaching MaxMeals makes Eat return false from then on.
      int meals = zdo.GetInt(MealsKey, 0) + 1;
      zdo.Set(MealsKey, meals);
      // Each meal adds a discount on one of his goods, picked by Stock.PickDiscount.
      string food = Stock.PickDiscount(zdo.GetInt(SeedKey, 0), zdo.GetString(DiscountsKey, ""), zdo.GetString(SoldKey, ""));
      if (food != null)
      {
        zdo.Set(DiscountsKey, Stock.AddDiscount(zdo.GetString(DiscountsKey, ""), food));
      }
      // Without a discount or a known prefab the plain munch line is used; otherwise the fed line
      // gets the item's name.
      var prefab = food == null ? null : ObjectDB.instance.GetItemPrefab(food)?.GetComponent<ItemDrop>();
      string line = prefab == null ? Lines.Pick("goodtidings_atlas_munch") : Lines.Pick("goodtidings_atlas_fed") + " " + prefab.m_itemData.m_shared.m_name;
      if (meals >= MaxMeals)
      {
        line += "\n" + Lines.Pick("goodtidings_atlas_full");
      }
      Player.MessageAllInRange(transform.position, 30f, MessageHud.MessageType.Center, line);
    }

  }
}
