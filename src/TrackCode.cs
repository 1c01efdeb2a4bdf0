/// <summary>
/// Track codes, parsed by name: each scene code in Tracks.Scenes, and the same code with "_m" for
/// its mirror track. They are stored in the database and sent to the server as text.
/// </summary>
public enum TrackCode {
	highlands_2,
	highlands_2_m,
	desert_1,
	desert_1_m,
	lakeside_1,
	lakeside_1_m,
	tropical_2,
	tropical_2_m,
	highlands_1,
	highlands_1_m,
	alpine_1,
	alpine_1_m,
	lakeside_2,
	lakeside_2_m,
	tropical_1,
	tropical_1_m,
	alpine_2,
	alpine_2_m,
	desert_2,
	desert_2_m
}
