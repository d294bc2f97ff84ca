-- The ultimate slot of a job that has none: spent from the start, so it can never be cast.
return {
  ultimate = true,
  displayName = "No Ultimate",
  tooltipDescription = "This job has no ultimate.",
  minCastRange = 0, maxCastRange = 0,

  onInit = function(self)
    self:spend()
  end,
}
