-- Every job's ability one: step to a tile next to you, or strike the foe standing there.
local strike = require "lib/strike"

return {
  displayName = "Attack",
  tooltipDescription = "Step to a tile next to you, or strike the foe standing there.",
  damage = 15, cooldown = 0, minCastRange = 1, maxCastRange = 1,
  moveType = MoveType.LINEAR,

  onMiniExecute = function(self, battle, adj)
    local me = adj.entity
    local at = strike.aim(me, adj)
    if battle:unitAt(at) ~= nil then return strike.hit(battle, me, self.damage, { at }) end
    return battle:moveThroughLine(me, adj.vector, false, 1, nil, Collision.BLOCK_ALL)
  end,
}
