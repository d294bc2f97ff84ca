-- The mage's ultimate: aimed this turn (the game's own aiming), it lands on the caster's next turn.
local strike = require "lib/strike"

return {
  ultimate = true,
  displayName = "Meteor",
  tooltipDescription = "Call a meteor down on a tile; it lands on your next turn, hitting the tile and the tiles around it.",
  damage = 30, minCastRange = 0, maxCastRange = 4, radius = 1,

  onUnleash = function(self, battle)
    local me = self.unit
    local hexes = battle:area(self.target, 360, self.radius, me.facing, 99, 99, false)
    table.insert(hexes, 1, self.target)
    return strike.hit(battle, me, self.damage, hexes)
  end,
}
