// Placeholder effect: it changes nothing on screen. The project's own effect takes its place.
technique DivineShard
{
}
