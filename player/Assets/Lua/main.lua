-- Loads the blank prefab, springs a copy of it to (0, 5, 0) and tells when it arrives.
local go = ResourceManager.LoadGO("Prefabs/Cube.prefab", true, false)
print("main.lua loaded " .. tostring(go))
local sp = SpringPosition.Begin(go, {x = 0, y = 5, z = 0}, 8)
sp.onFinished = function()
    local at = SpringPosition.current.target
    print("spring arrived at " .. at.x .. ", " .. at.y .. ", " .. at.z)
end
