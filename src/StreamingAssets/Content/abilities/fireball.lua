-- A ranged strike on the tile aimed at and the ring around it.
local strike = require "lib/strike"

return {
  displayName = "Fireball",
  tooltipDescription = "Burn a foe from afar, and every foe next to it.",
  damage = 10, cooldown = 1, minCastRange = 2, maxCastRange = 4, radius = 1,

  onMiniExecute = function(self, battle, adj)
    local me = adj.entity
    local at = strike.aim(me, adj)
    local hexes = battle:area(at, 360, self.radius, me.facing, 99, 99, false)
    table.insert(hexes, 1, at)
    return strike.hit(battle, me, self.damage, hexes)
  end,
}
