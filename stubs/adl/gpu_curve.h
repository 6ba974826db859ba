/*
 * gpu_curve.h -- part of the GPU STAND-IN: the simulated card's applied V/F curve and board power,
 * shared by the ADL stand-in (atiadlxx.c, the sensor readings) and the Kombustor stand-in
 * (stubs/programs/kombustor.c, the load and its frame rate), so both see the same clock.
 */
#ifndef GPU_CURVE_H
#define GPU_CURVE_H

typedef struct
{
	double curve_freq, mhz_per_mv, curve_offset, vid_min, vid_max, default_vid;
	double clock_min, clock_max, idle_power, load_power, power_limit;
} gpu_curve_t;

/* Core voltage (mV) the applied curve asks for at clock f: the curve reaches curve_freq at vid_max;
 * a negative curve offset lowers every point by that many mV, so the top is reached at a higher clock. */
static inline double curve_mv(const gpu_curve_t *c, double f)
{
	double mv = c->vid_max + c->curve_offset + (f - c->curve_freq) / c->mhz_per_mv;
	return mv < c->vid_min ? c->vid_min : mv > c->vid_max ? c->vid_max : mv;
}

/* Board power at clock f. load_power is the power at full activity at the top of the default curve
 * (curve_freq, default_vid) for a typical game load; load is the activity (0..1) times how much more
 * (or less) the running scene draws per MHz than that. */
static inline double board_power(const gpu_curve_t *c, double f, double load)
{
	double v = curve_mv(c, f) / c->default_vid;
	return c->idle_power + (c->load_power - c->idle_power) * load * (f / c->curve_freq) * v * v;
}

/* The clock the GPU holds under that load: the top of the applied curve within the applied clock
 * range, lowered down the curve until the board power fits the power limit. */
static inline double held_clock(const gpu_curve_t *c, double load)
{
	double top = c->curve_freq - c->curve_offset * c->mhz_per_mv;
	top = top > c->clock_max ? c->clock_max : top < c->clock_min ? c->clock_min : top;
	if (board_power(c, top, load) <= c->power_limit)
	{
		return top;
	}
	double lo = c->clock_min, hi = top;
	for (int i = 0; i < 40; i++)
	{
		double mid = (lo + hi) / 2;
		if (board_power(c, mid, load) <= c->power_limit)
		{
			lo = mid;
		}
		else
		{
			hi = mid;
		}
	}
	return lo;
}

#endif
