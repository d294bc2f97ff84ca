-- What the base abilities share: who a hit may land on, and dealing it.
local strike = {}

-- The unit on a tile that `me` may hit: a living foe, or an ally when the rules allow friendly fire.
function strike.target(battle, me, hex)
  local unit = battle:unitAt(hex)
  if unit == nil or unit.id == me.id or not unit.alive then return nil end
  if battle:sameTeam(me, unit) and not battle:rule("friendlyFire") then return nil end
  return unit
end

-- Hits the unit on each tile that may be hit for `damage`, from where `me` stands; returns the tiles, marked.
function strike.hit(battle, me, damage, hexes)
  local tiles = Tiles.new()
  for _, hex in ipairs(hexes) do
    local unit = strike.target(battle, me, hex)
    if unit ~= nil then battle:attack(damage, me.pos, me, unit, nil) end
    tiles:add(Tile.AOE, hex)
  end
  return tiles
end

-- The tile the ability is aimed at, with the caster turned to face it.
function strike.aim(me, adj)
  local at = Hex.add(me.pos, adj.force)
  if Hex.distance(me.pos, at) > 0 then me.facing = Hex.directionToward(me.pos, at) end
  return at
end

-- A ranged strike on the unit at the tile aimed at: its numbers are in `ability`.
function strike.ranged(ability)
  ability.onMiniExecute = function(self, battle, adj)
    local me = adj.entity
    return strike.hit(battle, me, self.damage, { strike.aim(me, adj) })
  end
  return ability
end

return strike
